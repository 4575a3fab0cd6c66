/*
 * Provides the bindable view model behind ServerControl and wraps a ServerController whose
 * ServerInfo is the tab's AppSettings. Most properties write through to that settings object and
 * raise PropertyChanged through Notify only when the stored value actually changes. The admin,
 * super-admin and spectator lists are normalized before they are compared. The player and
 * equipment collections are exposed for grid binding. PlayerEntry and EquipmentEntry wrap a source
 * object and expose read-only cached values that their constructors set up by calling Refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace WaRCon {
    public sealed partial class ServerControl {
        private sealed partial class ServerViewModel : INotifyPropertyChanged {
            /// <summary>
            /// ServerControl assigns both references after this object is constructed, so they are
            /// null inside the constructor. ServerLabel checks serverTab for null for this reason.
            /// </summary>
            public TabItem serverTab;
            public ServerControl view;

            /// <summary>
            /// The controller gets the AppSettings instance as ServerInfo and its nested
            /// ServerSettings as Settings. The Settings property reads back through
            /// plConnector.ServerInfo, so every settings property here edits the object that was
            /// passed in.
            /// </summary>
            public ServerViewModel(AppSettings settings) { plConnector = new ServerController(); plConnector.ServerInfo = settings; plConnector.Settings = settings.ServerSettings; }
            
            public event PropertyChangedEventHandler PropertyChanged;

            private ServerController plConnector;
            private ObservableCollection<PlayerEntry>    plPlayerList = new ObservableCollection<PlayerEntry>();
            private ObservableCollection<EquipmentEntry> plEquipmentList = new ObservableCollection<EquipmentEntry>();
            private List<WaitCallback>                   plActionQueue = new List<WaitCallback>();
            private StringBuilder                        plPlayerStatsData = new StringBuilder();
            private StringBuilder                        plEquipmentStatsData = new StringBuilder();
            public  bool                                 isConnected;
            private bool                                 plIsPlayerStatsRefreshed, plIsWaitingForRcon;
            /// <summary>
            /// These starting texts match the disconnected state the control begins in.
            /// </summary>
            private string                               plConnectButtonText = "CONNECT", plStatus = "Disconnected.", plRawLog = string.Empty;
            internal Thread workerThread;
            /// <summary>
            /// -1 is the selection value for "nothing selected", the same as a WPF SelectedIndex
            /// with no selection.
            /// </summary>
            private int                                  plSelectedIndexInCombobox = -1;
            /// <summary>
            /// DateTime.MinValue is the starting value for both timestamps and is earlier than any
            /// real time.
            /// </summary>
            private DateTime                             plConnectionTimestamp = DateTime.MinValue, plServerInfoTimestamp = DateTime.MinValue;
            
            #region ------ model ------

            public string Admins {
                get { return Settings.Admins; }
                set {
                    // The comparison uses the normalized text, so input that normalizes to the
                    // stored list changes nothing and raises no notification.
                    string cleanedList = ConfigStore.Normalize(value);
                    if (Settings.Admins == cleanedList) return;

                    Settings.Admins = cleanedList;
                    Notify("Admins");
                }
            }
            public string SuperAdmins {
                get { return Settings.SuperAdmins; }
                set {
                    string cleanedList = ConfigStore.Normalize(value);
                    if (Settings.SuperAdmins == cleanedList) return;
                    
                    Settings.SuperAdmins = cleanedList;
                    Notify("SuperAdmins");
                }
            }
            public string Spectators {
                get { return Settings.Spectators; }
                set {
                    string cleanedList = ConfigStore.Normalize(value);
                    if (Settings.Spectators == cleanedList) return;

                    Settings.Spectators = cleanedList;
                    Notify("Spectators");
                    // Unlike the other two lists, a changed spectator list also calls
                    // SpectatorsChanged, after the binding has been notified.
                    SpectatorsChanged();
                }
            }
            public string ConnectButtonText {
                get { return plConnectButtonText; }
                set {
                    // The equality check skips redundant notifications. Status and RawLog use the
                    // same guard.
                    if (plConnectButtonText == value) return;
                    plConnectButtonText = value;
                    Notify("ConnectButtonText");
                }
            }
            public string Status {
                get { return plStatus; }
                set {
                    if (plStatus == value) return;
                    plStatus = value;
                    Notify("Status");
                }
            }
            public string RawLog {
                get { return plRawLog; }
                set {
                    if (plRawLog == value) return;
                    plRawLog = value;
                    Notify("RawLog");
                }
            }
            public string ServerLabel {
                get { return Settings.Name; }
                set {
                    if (Settings.Name == value) return;
                    Settings.Name = value;
                    // Renaming the server also updates the tab header directly, because the header
                    // is set here and not through a binding.
                    if (serverTab != null) serverTab.Header = value;
                    Notify("ServerLabel");
                }
            }
            public AppSettings Settings {
                get { return plConnector.ServerInfo; }
            }
            public ServerSettings  ServerSettings {
                get { return Settings.ServerSettings; }
                set {
                    // The check compares references. Assigning the same instance does nothing, but
                    // a different object with equal contents still replaces the settings and
                    // notifies.
                    if (ReferenceEquals(Settings.ServerSettings, value)) return;
                    Settings.ServerSettings = value;
                    Notify("ServerSettings");
                }
            }
            /// <summary>
            /// Neither collection has a setter, so each keeps one instance for the view model's
            /// lifetime and bindings stay attached. Updates must change the collection's contents,
            /// not replace it.
            /// </summary>
            public ObservableCollection<PlayerEntry> PlayerList {
                get { return plPlayerList; }
            }
            public ObservableCollection<EquipmentEntry> EquipmentList {
                get { return plEquipmentList; }
            }
            #endregion

            
            public sealed partial class PlayerEntry : INotifyPropertyChanged {
                public event PropertyChangedEventHandler PropertyChanged;

                /// <summary>
                /// Refresh runs at construction so the cached fields are set before the grid reads
                /// them. The getters below have no setters and return only those fields, so the
                /// displayed values change only through Refresh.
                /// </summary>
                public PlayerEntry(PlayerSource pi) {
                    plInfo = pi;
                    Refresh();
                }

                #region ------ model ------

                /// <summary>
                /// The source object is kept for the entry's whole lifetime, alongside the values
                /// cached from it.
                /// </summary>
                private PlayerSource plInfo;
                private string piName, piGuid;
                private int    piTeam, piSquad, piKills, piDeaths, piHeadShots;

                public string Name {
                    get { return piName; }
                }
                public int    Team {
                    get { return piTeam; }
                }
                public int    Squad {
                    get { return piSquad; }
                }
                public int    Kills {
                    get { return piKills; }
                }
                public int    Deaths {
                    get { return piDeaths; }
                }
                public int    HeadShots {
                    get { return piHeadShots; }
                }
                public string Guid {
                    get { return piGuid; }
                }
                #endregion
                
            }
            public sealed partial class EquipmentEntry : INotifyPropertyChanged {
                public event PropertyChangedEventHandler PropertyChanged;

                /// <summary>
                /// Works the same way as PlayerEntry: the log entry is stored and Refresh is
                /// called, so name, type and kills are available as soon as the entry exists.
                /// </summary>
                public EquipmentEntry(ServerController.LogEntry ei) {
                    einfo = ei;
                    Refresh();
                }

                #region ------ model ------

                private ServerController.LogEntry einfo;
                private string einame, eitype;
                private int    eikills;

                public string Name {
                    get { return einame; }
                }
                public string Type {
                    get { return eitype; }
                }
                public int    Kills {
                    get { return eikills; }
                }
                #endregion
                
            }
        }
    }
}
