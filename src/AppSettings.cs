/*
 * Holds one server's connection, admin lists and match options, along with its server settings.
 * The Category, Description, Browsable and PasswordPropertyText attributes shape how a property
 * grid shows it: the lists and the server settings are hidden, and the password is masked. The
 * controller logs in with Address, Port and Password. ForceServerSettings decides whether it
 * pushes the settings to the server or reads them from it, and the lists decide whose chat
 * commands it obeys.
 */
using System.ComponentModel;
using System.Reflection;

/// <summary>
/// One server connection: where it goes, who may command it and the server settings kept for it.
/// </summary>
public sealed class AppSettings
{
    public AppSettings()
    {
        // Every string starts empty rather than null, so the controller can split the lists and
        // build the address without checks.
        Name = string.Empty;
        Address = string.Empty;
        Port = 48888;
        Password = string.Empty;
        Admins = string.Empty;
        SuperAdmins = string.Empty;
        Spectators = string.Empty;
        ServerSettings = new WaRCon.ServerSettings();
    }

    [Category("Connection"), Description("Name of the server tab")]
    public string Name { get; set; }

    [Category("Connection"), Description("The server IP address or host name")]
    public string Address { get; set; }

    [Category("Connection"), Description("The RCON port (default port is 48888)")]
    public int Port { get; set; }

    [Category("Connection"), Description("The RCON password"), PasswordPropertyText(true)]
    public string Password { get; set; }

    [Category("Connection"), Description("Connects when the program starts")]
    public bool AutoConnect { get; set; }

    [Category("Connection"), Description("Force the saved settings to the server at connect")]
    public bool ForceServerSettings { get; set; }

    /// <summary>
    /// The controller splits each list on spaces, tabs and line breaks, so a name matches only as
    /// one whole word.
    /// </summary>
    [Description("Admins capable of normal ingame commands (!commands) - one a line"), Browsable(false)]
    public string Admins { get; set; }

    [Description("Admins capable of raw server commands (!!commands) - one a line"), Browsable(false)]
    public string SuperAdmins { get; set; }

    [Description("Players allowed to join as spectator - one a line"), Browsable(false)]
    public string Spectators { get; set; }

    /// <summary>
    /// ModeBase multiplies the ticket ratio by ForcedTickets over the first team's reported
    /// tickets: 200 forced against 400 reported turns a ratio of 100 into 50.
    /// </summary>
    [Category("Match"), Description("Automatic adjustment of ticket ratio to reach the given number of tickets - 0 to disable")]
    public int ForcedTickets { get; set; }

    [Category("Match"), Description("Time of a round in seconds for this server")]
    public int ForcedTime { get; set; }

    [Browsable(false)]
    public WaRCon.ServerSettings ServerSettings { get; set; }

    /// <summary>
    /// A copy with its own ServerSettings, which does not share the original's subscribers.
    /// </summary>
    public object Clone()
    {
        AppSettings copy = (AppSettings)MemberwiseClone();
        // MemberwiseClone shares the ServerSettings reference, so a fresh instance takes each
        // public property's value instead; values that are themselves objects stay shared.
        copy.ServerSettings = new WaRCon.ServerSettings();
        foreach (PropertyInfo prop in typeof(WaRCon.ServerSettings).GetProperties())
        {
            prop.SetValue(copy.ServerSettings, prop.GetValue(ServerSettings, null), null);
        }
        return copy;
    }
}
