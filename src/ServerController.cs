using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;

public sealed partial class ServerController
{
    /// <summary>
    /// The command words that start a match mode, and the one that stops it.
    /// </summary>
    public static readonly string[] ModeWords = { "quicklive", "scoremode", "ticketmode", "conquestmode", "roundlimitmode", "stopmode" };

    /// <summary>
    /// The view's two logs: the main one and the raw packets.
    /// </summary>
    public void SetLogHandlers(LogHandler log, LogHandler rawLog)
    {
        logHandler = log;
        rawLogHandler = rawLog;
    }

    /// <summary>
    /// Logs in with events; then either forces the saved settings onto the server and reads back
    /// only the read-on-connect ones, or reads them all. False when the login fails.
    /// </summary>
    public bool Connect()
    {
        Hub.SubscribeLogWritten(new ServerConnection.LogHandler(RawLog));
        bool ok;
        try
        {
            ok = Hub.Login(ServerInfo.Address + ":" + ServerInfo.Port, ServerInfo.Password, true);
        }
        catch (ServerConnection.ClientException e)
        {
            Log(e.Message, Color.Red);
            ok = false;
        }
        if (!ok)
        {
            Hub.UnsubscribeLogWritten(new ServerConnection.LogHandler(RawLog));
            return false;
        }
        if (ServerInfo.ForceServerSettings)
        {
            Settings.ApplyToServer(Hub, string.Empty);
            Settings.ReadFromServer(Hub, true);
        }
        else
            Settings.ReadFromServer(Hub, false);
        Settings.PropertyChanged += SettingChanged;
        connected = true;
        nextPlayerItemsRequest = DateTime.MinValue;
        Log("[WaRCon] Connected to " + ServerInfo.Address + ":" + ServerInfo.Port, Color.Green);
        return true;
    }

    public void Disconnect()
    {
        StopMode();
        Settings.PropertyChanged -= SettingChanged;
        connected = false;
        Hub.Disconnect();
        Hub.DispatchEvents();
        Hub.UnsubscribeLogWritten(new ServerConnection.LogHandler(RawLog));
        Log("[WaRCon] Disconnected", Color.Red);
    }

    /// <summary>
    /// The periodic work: events, due pending messages, the player list and server info when due,
    /// the mode's tick. False when not connected; a lost connection is ended here.
    /// </summary>
    public bool Update()
    {
        if (!connected) return false;
        if (!Hub.IsConnected())
        {
            Disconnect();
            return false;
        }
        Hub.DispatchEvents();
        DateTime now = DateTime.Now;
        foreach (PendingMessage m in events.ToArray())
        {
            if (m.Timestamp <= now)
            {
                events.Remove(m);
                m.Handler(m.Lines);
            }
        }
        if (now >= nextPlayerItemsRequest)
        {
            nextPlayerItemsRequest = now.AddSeconds(ConfigStore.Settings.AutoRefresh);
            Router.Update(Hub.GetRecords());
            ScoreState = Hub.ReadServerInfo();
        }
        if (currentMode != null) currentMode.Tick();
        return true;
    }

    /// <summary>
    /// Console input: "!!words" is sent raw, "!key args" runs a command, anything else is said to
    /// all.
    /// </summary>
    public void Execute(string text)
    {
        if (text.StartsWith("!!"))
            SendRaw(text.Substring(2));
        else if (text.StartsWith("!"))
            RunCommand(text.Substring(1));
        else
            Log("[Say] " + text + (Hub.SendMessage(text) ? string.Empty : " (not sent)"), Color.Blue);
    }

    /// <summary>
    /// The player menu: 0 kill, 1 kick, 2 ban, 3 temp ban, the rows of the commands table.
    /// </summary>
    public void PlayerAction(string name, int mode)
    {
        SendTemplate(Templates[mode], name, new string[0], 0);
    }

    public void SendSpectators()
    {
        List<string[]> batch = new List<string[]>();
        batch.Add(new string[] { "spectatorList.clear" });
        foreach (string name in Names(ServerInfo.Spectators))
        {
            batch.Add(new string[] { "spectatorList.add", name });
        }
        batch.Add(new string[] { "spectatorList.save" });
        bool ok = true;
        foreach (bool b in Hub.SendBatchFlags(batch.ToArray()))
            ok = ok && b;
        Log("[WaRCon] Spectator list " + (ok ? "sent" : "refused"), ok ? Color.Green : Color.Red);
    }

    private void SettingChanged(object sender, PropertyChangedEventArgs e)
    {
        if (connected)
            Settings.ApplyToServer(Hub, e.PropertyName);
    }

    private void SendRaw(string words)
    {
        SendLogged("[Raw] ", words.Split(' '), Color.Gray);
    }

    private void SendLogged(string label, string[] words, Color c)
    {
        string[] answer = Hub.SendAndReceive(words);
        Log(label + string.Join(" ", words) + ": " + (answer == null ? "no answer" : string.Join(" ", answer)), c);
    }

    private void RunCommand(string line)
    {
        string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || ModeCommand(words[0].ToLower())) return;
        List<string> keys = new List<string>();
        foreach (ResourceLoader.MessageTemplate t in Templates)
            keys.Add(t.Key);
        string message;
        int index = ResourceLoader.FindMatch(keys, words[0], out message);
        if (index < 0)
        {
            Log(message, Color.Red);
            return;
        }
        ResourceLoader.MessageTemplate cmd = Templates[index];
        if (!cmd.Parameters.Contains("player"))
        {
            SendTemplate(cmd, null, words, 1);
            return;
        }
        if (words.Length < 2)
        {
            Log("[WaRCon] " + cmd.Key + " needs a player", Color.Red);
            return;
        }
        List<string> names = new List<string>(Router.Players.Keys);
        int player = ResourceLoader.FindMatch(names, words[1], out message);
        if (player < 0)
            Log(message, Color.Red);
        else
            SendTemplate(cmd, names[player], words, 2);
    }

    /// <summary>
    /// Sends a command of the table: the word "player" takes the player's name, any other
    /// parameter goes as written, and the typed words left over follow as one word.
    /// </summary>
    private void SendTemplate(ResourceLoader.MessageTemplate cmd, string player, string[] typed, int rest)
    {
        List<string> words = new List<string>();
        words.Add(cmd.Value);
        foreach (string p in cmd.Parameters)
            words.Add(p == "player" ? player : p);
        if (typed.Length > rest)
            words.Add(string.Join(" ", typed, rest, typed.Length - rest));
        SendLogged("[Command] ", words.ToArray(), Color.DarkOrange);
    }

    /// <summary>
    /// The names of an admin or spectator list, whichever separators it has.
    /// </summary>
    private static string[] Names(string list)
    {
        return list.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    private static bool IsListed(string list, string name)
    {
        return Array.IndexOf(Names(list), name) >= 0;
    }

    /// <summary>
    /// Chat: logged; "!" commands are obeyed from the admins and super admins, "!!" raw commands
    /// from the super admins only.
    /// </summary>
    private void ManagerHandler(string source, string text)
    {
        Log(source + ": " + text, Color.Black);
        if (text.StartsWith("!!"))
        {
            if (IsListed(ServerInfo.SuperAdmins, source))
                SendRaw(text.Substring(2));
        }
        else if (text.StartsWith("!") && (IsListed(ServerInfo.Admins, source) || IsListed(ServerInfo.SuperAdmins, source)))
            RunCommand(text.Substring(1));
    }

    /// <summary>
    /// A kill: counted on both players and on the killer's equipment entry.
    /// </summary>
    private void ManagerHandler(string killer, string victim, string weapon, bool headshot)
    {
        Log(killer + " [" + weapon + (headshot ? ", headshot" : string.Empty) + "] " + victim, Color.DarkRed);
        PlayerSource source = Router.FindPlayer(killer);
        source.Kills++;
        if (headshot) source.HeadShots++;
        Router.FindPlayer(victim).Deaths++;
        LogEntry entry;
        if (!Clients.TryGetValue(killer, out entry))
        {
            entry = new LogEntry(killer, weapon);
            Clients[killer] = entry;
        }
        entry.SetWeapon(weapon);
        entry.SetKills(entry.Kills + 1);
    }

    /// <summary>
    /// A level loaded: its name from the maps table, else its code.
    /// </summary>
    private void ManagerHandler(string level, string mode, int played, int total)
    {
        string name = level;
        foreach (KeyValuePair<string, string> map in Aliases)
        {
            if (map.Key == level) name = map.Value;
        }
        Log("[WaRCon] Level loaded: " + name + " (" + mode + ", round " + (played + 1) + " of " + total + ")", Color.Green);
    }

    /// <summary>
    /// A player left.
    /// </summary>
    private void ManagerHandler(ServerConnection.ResultRow row)
    {
        Log("[WaRCon] " + row.playerName + " left", Color.Gray);
        Clients.Remove(row.playerName);
    }

    /// <summary>
    /// The team scores at the end of a round, and the score that wins.
    /// </summary>
    private void ManagerHandler(int[] values, int last)
    {
        string[] scores = Array.ConvertAll<int, string>(values, delegate(int v) { return v.ToString(); });
        Log("[WaRCon] Round over: " + string.Join(" : ", scores) + " (target " + last + ")", Color.Green);
    }

    /// <summary>
    /// The router's default: a player it did not know.
    /// </summary>
    private void ManagerHandler(string name)
    {
        Log("[WaRCon] New player: " + name, Color.Gray);
    }

    private void KillHandler(string name)
    {
        Clients[name] = new LogEntry(name, string.Empty);
    }

    private void RouterHandler(string name)
    {
        nextPlayerItemsRequest = DateTime.MinValue;
    }

    private void Log(string msg, Color c)
    {
        if (logHandler != null) logHandler(msg, c);
        if (ConfigStore.Settings.WriteLog)
            File.AppendAllText(ConfigStore.GetBasePath() + "-" + SessionId + ".log", DateTime.Now + " " + msg + Environment.NewLine);
    }

    private void RawLog(DateTime t, string s)
    {
        if (rawLogHandler != null) rawLogHandler(s, Color.Gray);
        if (ConfigStore.Settings.WriteRawLog)
            File.AppendAllText(ConfigStore.GetBasePath() + "-" + SessionId + "-raw.log", t + " " + s + Environment.NewLine);
    }

    /// <summary>
    /// "quicklive" locks the teams as they stand and starts the timed round after the start
    /// delay; the other words start or stop their mode at once.
    /// </summary>
    private bool ModeCommand(string word)
    {
        if (Array.IndexOf(ModeWords, word) < 0) return false;
        if (word != "quicklive")
        {
            StartMode(new string[] { word });
            return true;
        }
        foreach (PlayerSource p in Router.Players.Values)
        {
            p.TargetTeam = p.Team;
            p.TargetSquad = p.Squad;
        }
        PendingMessage m = new PendingMessage();
        m.Timestamp = DateTime.Now.AddSeconds(ConfigStore.Settings.MatchStartDelayTime);
        m.Lines = new string[] { word };
        m.Handler = new CommandHandler(StartMode);
        events.Add(m);
        Log("[WaRCon] Teams locked, live in " + ConfigStore.Settings.MatchStartDelayTime + " seconds", Color.Blue);
        return true;
    }

    private void StartMode(string[] cmd)
    {
        StopMode();
        if (cmd[0] == "quicklive") currentMode = new TimedRoundMode(Hub, Router, ServerInfo, Settings);
        else if (cmd[0] == "scoremode") currentMode = new ScoreMode(Hub, Router, ServerInfo, Settings);
        else if (cmd[0] == "ticketmode") currentMode = new TicketMode(Hub, Router, ServerInfo, Settings);
        else if (cmd[0] == "conquestmode") currentMode = new ConquestMode(Hub, Router, ServerInfo, Settings);
        else if (cmd[0] == "roundlimitmode") currentMode = new RoundLimitMode(Hub, Router, ServerInfo, Settings);
        if (currentMode == null)
        {
            Log("[WaRCon] Mode stopped", Color.Blue);
            return;
        }
        Log("[WaRCon] " + cmd[0] + " started", Color.Blue);
        currentMode.Start(new ColorCallback(Log));
    }

    private void StopMode()
    {
        if (currentMode != null) currentMode.Detach();
        currentMode = null;
    }

    public sealed partial class LogEntry
    {
        public string Name
        {
            get { return name; }
        }

        public string Weapon
        {
            get { return weapon; }
        }

        public int Kills
        {
            get { return kills; }
        }

        public void SetName(string n)
        {
            name = n;
        }

        public void SetWeapon(string w)
        {
            weapon = w;
        }

        public void SetKills(int v)
        {
            kills = v;
        }
    }
}
