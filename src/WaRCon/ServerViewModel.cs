/*
 * Drives one server tab. A background worker thread logs in through the controller, then about
 * once a second runs the actions queued from the UI, updates the controller and pushes the present
 * players and equipment back to the view. UI calls never touch the controller directly: Execute,
 * ExecuteContext and SpectatorsChanged add work to a locked queue that the worker drains. The
 * worker reaches the view only through the dispatcher. The isConnected flag both admits queued
 * work and ends the loop, so CancelConnection only clears it and the worker does the
 * disconnecting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Media;

namespace WaRCon {
    public sealed partial class ServerControl {
        private sealed partial class ServerViewModel {
            private void Notify(string property) {
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(property));
            }

            /// <summary>
            /// Connects on the worker thread, or disconnects when a connection runs.
            /// </summary>
            public void ToggleConnectionAsync() {
                // A running worker means a connection is up or being made, so the same button
                // cancels it.
                if (workerThread != null) {
                    CancelConnection();
                    return;
                }
                ConnectButtonText = "DISCONNECT";
                Status = "Connecting...";
                plConnector.SetLogHandlers(MainLog, RawLogLine);
                // As a background thread, a worker still running does not keep the process alive
                // once the foreground threads end.
                workerThread = new Thread(Work);
                workerThread.IsBackground = true;
                workerThread.Start();
            }

            public void CancelConnection() {
                isConnected = false;
            }

            /// <summary>
            /// Console input; the box offers one target, all players.
            /// </summary>
            public void Execute(string text, string target) {
                Queue(delegate { plConnector.Execute(text); });
            }

            public void ExecuteContext(PlayerEntry player, int mode) {
                Queue(delegate { plConnector.PlayerAction(player.Name, mode); });
            }

            public void SaveServerSettings() {
                ConfigStore.Save();
            }

            public void ClearEquipment() {
                plEquipmentList.Clear();
            }

            private void SpectatorsChanged() {
                Queue(delegate { plConnector.SendSpectators(); });
            }

            /// <summary>
            /// Work for the worker thread, which runs it between updates; none is taken while no
            /// connection runs.
            /// </summary>
            private void Queue(WaitCallback work) {
                if (!isConnected) {
                    Status = "Not connected.";
                    return;
                }
                // Locked because the UI thread adds work while the worker thread takes the whole
                // queue.
                lock (plActionQueue) plActionQueue.Add(work);
            }

            /// <summary>
            /// The worker: connects, then runs the queued work and the controller's update about
            /// once a second until cancelled or the connection is lost.
            /// </summary>
            private void Work() {
                isConnected = plConnector.Connect();
                if (isConnected) {
                    plConnectionTimestamp = DateTime.Now;
                    UI(delegate { Status = "Connected."; });
                }
                while (isConnected && plConnector.Update()) {
                    WaitCallback[] work;
                    // The queue is swapped out under the lock and run after it, so UI calls adding
                    // work never wait for the server's answers.
                    lock (plActionQueue) {
                        work = plActionQueue.ToArray();
                        plActionQueue.Clear();
                    }
                    foreach (WaitCallback w in work) w(null);
                    // Both lists are fresh copies taken on the worker thread, so the dispatcher's
                    // delegate does not enumerate the controller's dictionaries; the PlayerSource
                    // and LogEntry objects in them are shared.
                    List<PlayerSource> players = plConnector.Router.Present();
                    List<ServerController.LogEntry> equipment = new List<ServerController.LogEntry>(plConnector.Clients.Values);
                    UI(delegate { ShowPlayers(players, equipment); });
                    Thread.Sleep(1000);
                }
                // Cancelled, or the login failed: the controller has not ended it itself.
                bool cancelled = !isConnected;
                // A lost connection reaches here with isConnected still true, since Update already
                // called Disconnect; cancelled then stays false.
                isConnected = false;
                if (cancelled) plConnector.Disconnect();
                // Cleared before the UI resets, so the next toggle starts a new worker.
                workerThread = null;
                UI(delegate {
                    Status = "Disconnected.";
                    ConnectButtonText = "CONNECT";
                });
            }

            private void ShowPlayers(List<PlayerSource> players, List<ServerController.LogEntry> equipment) {
                // Walks backwards so RemoveAt does not shift the rows still to be checked; rows
                // whose player is no longer present are dropped.
                for (int i = plPlayerList.Count - 1; i >= 0; i--) {
                    if (!players.Exists(delegate(PlayerSource p) { return p.Name == plPlayerList[i].Name; })) plPlayerList.RemoveAt(i);
                }
                foreach (PlayerSource p in players) {
                    PlayerEntry entry = null;
                    foreach (PlayerEntry e in plPlayerList) {
                        if (e.Name == p.Name) entry = e;
                    }
                    // Matched by name: a known row re-reads its source, and a new player gets a
                    // row.
                    if (entry == null) plPlayerList.Add(new PlayerEntry(p));
                    else entry.Refresh();
                }
                // The equipment rows are rebuilt on each pass rather than matched.
                ClearEquipment();
                foreach (ServerController.LogEntry e in equipment) plEquipmentList.Add(new EquipmentEntry(e));
            }

            private void MainLog(string msg, System.Drawing.Color c) {
                UI(delegate { view.AppendMainLog(msg + Environment.NewLine, Brush(c)); });
            }

            private void RawLogLine(string msg, System.Drawing.Color c) {
                UI(delegate { view.AppendRawLog(msg + Environment.NewLine, Brush(c)); });
            }

            private static SolidColorBrush Brush(System.Drawing.Color c) {
                // Converts channel by channel, alpha included, from the controller's
                // System.Drawing colour to a WPF brush.
                return new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B));
            }

            private void UI(ThreadStart work) {
                // BeginInvoke queues the work on the view's thread and returns at once, so the
                // worker and the log callbacks never wait for the UI.
                view.Dispatcher.BeginInvoke(work);
            }

            public sealed partial class PlayerEntry {
                /// <summary>
                /// Copies the source's current values into the row's fields before telling the
                /// bindings.
                /// </summary>
                public void Refresh() {
                    piName = plInfo.Name;
                    piGuid = plInfo.Guid;
                    piTeam = plInfo.Team;
                    piSquad = plInfo.Squad;
                    piKills = plInfo.Kills;
                    piDeaths = plInfo.Deaths;
                    piHeadShots = plInfo.HeadShots;
                    // An empty name tells the bindings that every property changed.
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(string.Empty));
                }
            }

            public sealed partial class EquipmentEntry {
                /// <summary>
                /// Re-reads the log entry's name, weapon and kill count, then notifies the bindings
                /// as PlayerEntry does.
                /// </summary>
                public void Refresh() {
                    einame = einfo.Name;
                    eitype = einfo.Weapon;
                    eikills = einfo.Kills;
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(string.Empty));
                }
            }
        }
    }
}
