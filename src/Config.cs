/*
 * Holds the program-wide options and the start-up wiring of each server controller.
 * ProgramSettings sets its defaults in the constructor, and its Category, Description and
 * Browsable attributes tell a property grid how to group, describe or hide each option.
 * ServerController's field initializers create its connection, router and lists before its
 * constructor runs. The constructor then hooks its handlers to the connection's events, registers
 * the connection and handlers with the router, and loads command templates and map aliases.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System;

public sealed class ProgramSettings
{
    /// <summary>
    /// Options not assigned here, such as TrackGoLive, SelectedController and AutoSaveTime, keep
    /// the type defaults false and 0.
    /// </summary>
    public ProgramSettings()
    {
        ServerAddress = string.Empty;
        ServerPassword = string.Empty;
        // Goes through the property setter, so the floor of 5 seconds applies to this default as
        // well as to loaded values.
        AutoRefresh = 180;
        RoundTime = 0;
        MatchStartDelayTime = 30;
        WriteLog = true;
        ConnectionPriority = 0;
        WriteRawLog = true;
        Admins = string.Empty;
        SuperAdmins = string.Empty;
        Spectators = string.Empty;
        ForcedTickets = 0;
        OnlineServiceURL = "http://rcon-service.example/service.php/";
        TimeMessageTime = 120;
    }

    [Category("Connection"), Description("The BF4 server IP address and RCON port (default port is 48888)"), Browsable(false)]
    public string ServerAddress { get; set; }

    [Category("Connection"), Description("The BF4 RCON password"), Browsable(false)]
    public string ServerPassword { get; set; }

    [Category("Connection"), Description("Force the loaded settings to the server at connect"), Browsable(false)]
    public bool ForceServerSettings { get; set; }

    [Category("Connection"), Description("Seconds between updating playerlist/info")]
    public int AutoRefresh
    {
        get { return iAutoRefresh; }
        // Values below 5 are raised to 5: a stored 0 or -10 becomes 5, while 180 stays 180.
        set { iAutoRefresh = Math.Max(5, value); }
    }
    /// <summary>
    /// Written only by the AutoRefresh setter, so after construction it never holds less than 5.
    /// </summary>
    private int iAutoRefresh;

    [Category("Connection"), Description("A low priority will send this warcon to sleep if another connects to the server (eg. useful for 24/7 warcons)"), Browsable(true)]
    public int ConnectionPriority { get; set; }

    [Category("Logging"), Description("Writes logs to disk")]
    public bool WriteLog { get; set; }

    [Category("Logging"), Description("Writes raw server logs to disk")]
    public bool WriteRawLog { get; set; }

    [Category("Connection"), Description("Address of the online service WaRCon connects to for logging and update checks - just keep it for now (but could make sense if a league had it's own)")]
    public string OnlineServiceURL { get; set; }

    [Description("Admins capable of normal ingame commands (!commands) - seperated by spaces"), Browsable(false)]
    public string Admins { get; set; }

    [Category("Admins"), Description("Admins capable of raw server commands (!!commands) - seperated by spaces"), Browsable(false)]
    public string SuperAdmins { get; set; }

    [Description("Players allowed to join as spectator"), Browsable(false)]
    public string Spectators { get; set; }

    [Category("Match"), Description("Time of a round in seconds - 0 for no time limit"), Browsable(true)]
    public int RoundTime { get; set; }

    [Category("Match"), Description("Start delay in seconds when doing !quicklive starts"), Browsable(false)]
    public int MatchStartDelayTime { get; set; }

    [Category("Match"), Description("Automatic adjustment of ticket ratio to reach the given number of tickets - 0 to disable")]
    public int ForcedTickets { get; set; }

    [Category("Match"), Description("Seconds between time-left messages - 0 do disable messages"), Browsable(true)]
    public int TimeMessageTime { get; set; }

    [Category("Match"), Description("Tracks when a match goes live")]
    public bool TrackGoLive { get; set; }

    [Description("Index of the server tab selected at start"), Browsable(false)]
    public int SelectedController { get; set; }

    [Category("Logging"), Description("Minutes between saving the options - 0 to disable")]
    public int AutoSaveTime { get; set; }
}

public sealed partial class ServerController
{
    /// <summary>
    /// Hub and Router already exist here because field initializers run before the constructor
    /// body.
    /// </summary>
    public ServerController() 
    {
        // Each subscription wraps the ManagerHandler overload that matches the delegate type,
        // except notices, which go to KillHandler.
        Hub.SubscribeChannelMessage(new ServerConnection.ChannelHandler(ManagerHandler));
        Hub.SubscribePlayerKilled(new ServerConnection.ProfileHandler(ManagerHandler));
        Hub.SubscribeLevelLoaded(new ServerConnection.PositionHandler(ManagerHandler));
        Hub.SubscribeRowReceived(new ServerConnection.RowHandler(ManagerHandler));
        Hub.SubscribeNoticeReceived(new ServerConnection.NoticeHandler(KillHandler));
        Hub.SubscribeValuesReceived(new ServerConnection.ValuesHandler(ManagerHandler));
        // The connection is registered with the router after its own subscriptions are in place.
        // RouterHandler is added as a notice handler, and a ManagerHandler overload becomes the
        // router's default.
        Router.Register(Hub);
        Router.Register(new ServerConnection.NoticeHandler(RouterHandler));
        Router.RegisterDefault(new ServerConnection.NoticeHandler(ManagerHandler));
        // The out parameters replace the empty Templates and Aliases lists from the field
        // initializers with the rows read from the embedded commands and maps tables.
        ResourceLoader.LoadTemplates(StringLookup.Get(-294986157), out Templates, out Aliases);
    }

    private IEventRouter currentMode;
    private LogHandler logHandler;
    private LogHandler rawLogHandler;
    private bool connected;

    /// <summary>
    /// A Guid in its default form has 36 characters in groups of 8-4-4-4-12, so Substring(24) keeps
    /// only the last group of 12 hex digits.
    /// </summary>
    public string SessionId = Guid.NewGuid().ToString().Substring(24);   // eindeutige ID (kurz)
    
    public AppSettings ServerInfo = new AppSettings();
    public WaRCon.ServerSettings Settings = new WaRCon.ServerSettings();
    /// <summary>
    /// DateTime.MaxValue compares later than any real time, so no auto-save counts as due until
    /// this is set.
    /// </summary>
    public DateTime NextAutoSave = DateTime.MaxValue;
    /// <summary>
    /// DateTime.MinValue compares earlier than any real time, so the first comparison with the
    /// current time finds this already passed.
    /// </summary>
    private DateTime nextPlayerItemsRequest = DateTime.MinValue;
    public ServerConnection Hub = new ServerConnection();
    public EventRouter Router = new EventRouter();
    public List<string> PendingChats = new List<string>();
    public ServerConnection.ServerInfo ScoreState = new ServerConnection.ServerInfo();
    public List<ResourceLoader.MessageTemplate> Templates = new List<ResourceLoader.MessageTemplate>();
    public List<KeyValuePair<string, string>> Aliases = new List<KeyValuePair<string, string>>();
    public Dictionary<string, LogEntry> Clients = new Dictionary<string, LogEntry>();
    
    public delegate void LogHandler(string msg, System.Drawing.Color c);

    /// <summary>
    /// Pairs received lines with the handler that takes them and a timestamp.
    /// </summary>
    private sealed class PendingMessage
    {
        public DateTime Timestamp;
        public string[] Lines;
        public CommandHandler Handler;
    }
    
    private delegate void CommandHandler(string[] cmd);
    
    private List<PendingMessage> events = new List<PendingMessage>();
    private DateTime lastUpdate = DateTime.Now;
    private DateTime lastRefresh = DateTime.Now;
    public static string Tag = "onlinedata/commands.xml";
    
    public sealed partial class LogEntry
    {
        private string name;
        private string weapon;
        private int kills;

        /// <summary>
        /// A new entry starts with zero kills; name and weapon go through their setters rather than
        /// the fields.
        /// </summary>
        public LogEntry(string n, string w)
            {
                SetName(n);
                SetWeapon(w);
                SetKills(0);
            }
    }
}
