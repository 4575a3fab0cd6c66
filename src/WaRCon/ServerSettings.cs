/*
 * Holds a game server's settings as properties and moves them between this object, a
 * ServerConnection and XML. Reflection over the public instance properties drives every transfer.
 * Each property name, with leading underscores trimmed, its first letter lower-cased and "vars."
 * prefixed, becomes the server variable name. GetValueAsString and SetValueFromString convert
 * values to and from text. ApplyToServer sends values, ReadFromServer requests them and writes the
 * replies back by position, and Save and Load write and read one XML attribute per property name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace WaRCon
{
    /// <summary>
    /// Each public property pairs with a private field. All setters except the three read-only ones
    /// raise PropertyChanged only when the value really changes. The ReadOnly attribute keeps a
    /// property out of a full ApplyToServer, and ReadOnConnect marks what ReadFromServer fetches
    /// when asked for connect-time values only.
    /// </summary>
    public class ServerSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Keep track of when properties change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region Construction
        /// <summary>
        /// Values are assigned through the properties, so each setter compares against the field's
        /// type default. Properties not named here, such as Commander, AlwaysAllowSpectators,
        /// BannerUrl and ServerDescription, keep false or null.
        /// </summary>
        public ServerSettings()
        {
            // be sure to initialize non-zero and non-default values that are important
            HitIndicatorsEnabled
              = FriendlyFire
              = MiniMap
              = Hud
              = MiniMapSpotting
              = NameTag
              = _3pCam
              = RegenerateHealth
              = VehicleSpawnAllowed
              = true;

            // These equal the bool field default, so the setters see no change and raise nothing.
            // The lines only make the starting values explicit.
            ForceReloadWholeMags
              = AutoBalance
              = KillCam
              = _3dSpotting
              = OnlySquadLeaderSpawn
              = false;

            // all is the first enum member (value 0), so this also matches the field default.
            UnlockMode = UnlockModeEnum.all;

            RoundLockdownCountdown = 30;
            MaxPlayers = 64;
            MaxSpectators = 2;
            // Chained assignment sets RoundRestartPlayerCount to 2 and then RoundStartPlayerCount
            // to the same 2.
            RoundStartPlayerCount = RoundRestartPlayerCount = 2;
            // Both counts start at 1000, and TeamKillValueForKick below also starts at 1000.
            TeamKillCountForKick = TeamKillKickForBan = 1000;
            TeamKillValueForKick = 1000;
            TeamKillValueIncrease = 0;
            TeamKillValueDecreasePerSecond = 1;
            // Evaluates to 10000.
            IdleTimeout = 10 * 1000;
            IdleBanRounds = 0;
            RoundWarmupTimeout = 0;
            ServerType = "Unranked";

            // All six percent ratios start at 100, an unscaled factor.
            RoundTimeLimit
              = GameModeCounter
              = VehicleSpawnDelay
              = SoldierHealth
              = PlayerRespawnTime
              = BulletDamage
              = 100;
        }
        #endregion

        #region Variables that are readonly
        /// <summary>
        /// These read-only properties use plain setters that raise no PropertyChanged. Load and
        /// ReadFromServer can still fill them through reflection, because the ReadOnly attribute
        /// only affects display and ApplyToServer.
        /// </summary>
        string serverName;
        [Category("Read Only"), ReadOnly(true), ReadOnConnect,
        Description("the server name - can only be set in startup.txt")]
        public string ServerName { get { return serverName; } set { serverName = value; } }

        string gamePassword;
        [Category("Read Only"), ReadOnly(true), ReadOnConnect,
        Description("the game password for the server - can only be set in startup.txt")]
        public string GamePassword { get { return gamePassword; } set { gamePassword = value; } }

        string serverType;
        [Category("Read Only"), ReadOnly(true), ReadOnConnect,
        Description("server type: Official, Ranked, Unranked or Private")]
        public string ServerType { get { return serverType; } set { serverType = value; } }
        #endregion

        #region Variables that will always be read from server at connect
        /// <summary>
        /// This section's properties carry ReadOnConnect but not ReadOnly, so ReadFromServer
        /// fetches them at connect and a full ApplyToServer still sends them.
        /// </summary>
        string bannerUrl;
        [Category("Will always be read at connect"), ReadOnConnect,
        Description("url for the banner image (size: ?)")]
        public string BannerUrl { get { return bannerUrl; } set { if (value != bannerUrl) { bannerUrl = value; PropertyNotifier.Notify(PropertyChanged, () => BannerUrl); } } }

        int maxPlayers;
        [Category("Will always be read at connect"), ReadOnConnect,
        Description("desired maximum number of players")]
        public int MaxPlayers { get { return maxPlayers; } set { if (value != maxPlayers) { maxPlayers = value; PropertyNotifier.Notify(PropertyChanged, () => MaxPlayers); } } }

        int maxSpectators;
        [Category("Will always be read at connect"), ReadOnConnect,
        Description("desired maximum number of spectators")]
        public int MaxSpectators { get { return maxSpectators; } set { if (value != maxSpectators) { maxSpectators = value; PropertyNotifier.Notify(PropertyChanged, () => MaxSpectators); } } }

        string serverDescription;
        [Category("Will always be read at connect"), ReadOnConnect,
        Description("The server description text (max length: ?)")]
        public string ServerDescription { get { return serverDescription; } set { if (value != serverDescription) { serverDescription = value; PropertyNotifier.Notify(PropertyChanged, () => ServerDescription); } } }
        #endregion

        #region Variables that can be read/written at any time
        /// <summary>
        /// Server name vars.teamKillCountForKick. The constructor sets it and TeamKillKickForBan to
        /// 1000.
        /// </summary>
        int teamKillCountForKick;
        [Category("Teamkills"),
        Description("number of teamkills allowed during a round")]
        public int TeamKillCountForKick { get { return teamKillCountForKick; } set { if (value != teamKillCountForKick) { teamKillCountForKick = value; PropertyNotifier.Notify(PropertyChanged, () => TeamKillCountForKick); } } }

        int teamKillKickForBan;
        [Category("Teamkills"),
        Description("number of team-kill kicks that will lead to permaban")]
        public int TeamKillKickForBan { get { return teamKillKickForBan; } set { if (value != teamKillKickForBan) { teamKillKickForBan = value; PropertyNotifier.Notify(PropertyChanged, () => TeamKillKickForBan); } } }

        /// <summary>
        /// The three float team-kill values go through invariant-culture formatting and parsing, so
        /// "0.5" is read the same way under any locale.
        /// </summary>
        float teamKillValueDecreasePerSecond;
        [Category("Teamkills"),
        Description("kill-value decrease per second")]
        public float TeamKillValueDecreasePerSecond { get { return teamKillValueDecreasePerSecond; } set { if (value != teamKillValueDecreasePerSecond) { teamKillValueDecreasePerSecond = value; PropertyNotifier.Notify(PropertyChanged, () => TeamKillValueDecreasePerSecond); } } }

        float teamKillValueForKick;
        [Category("Teamkills"),
        Description("max kill-value allowed for a player before he/she is kicked")]
        public float TeamKillValueForKick { get { return teamKillValueForKick; } set { if (value != teamKillValueForKick) { teamKillValueForKick = value; PropertyNotifier.Notify(PropertyChanged, () => TeamKillValueForKick); } } }

        float teamKillValueIncrease;
        [Category("Teamkills"),
        Description("kill-value increase for a teamkill ")]
        public float TeamKillValueIncrease { get { return teamKillValueIncrease; } set { if (value != teamKillValueIncrease) { teamKillValueIncrease = value; PropertyNotifier.Notify(PropertyChanged, () => TeamKillValueIncrease); } } }

        /// <summary>
        /// The field can't be named like the property because identifiers can't start with a digit.
        /// The leading underscore is trimmed for the server name, giving vars.3dSpotting, since
        /// lower-casing "3" leaves it unchanged. DisplayName hides the underscore in the UI.
        /// </summary>
        bool threeDSpotting;
        [DisplayName("3dSpotting")]
        [Description("if spotted targets are visible in the 3d-world ")]
        public bool _3dSpotting { get { return threeDSpotting; } set { if (value != threeDSpotting) { threeDSpotting = value; PropertyNotifier.Notify(PropertyChanged, () => _3dSpotting); } } }

        /// <summary>
        /// The underscore is trimmed the same way, giving vars.3pCam.
        /// </summary>
        bool threePCam;
        [DisplayName("3pCam")]
        [Description("if allowing to toggle to third person vehicle cameras ")]
        public bool _3pCam { get { return threePCam; } set { if (value != threePCam) { threePCam = value; PropertyNotifier.Notify(PropertyChanged, () => _3pCam); } } }

        /// <summary>
        /// No Category is set on this property or on the others in this group until the Ratios
        /// section.
        /// </summary>
        bool alwaysAllowSpectators;
        [Description("whether spectators need to be in the spectator list before joining")]
        public bool AlwaysAllowSpectators { get { return alwaysAllowSpectators; } set { if (value != alwaysAllowSpectators) { alwaysAllowSpectators = value; PropertyNotifier.Notify(PropertyChanged, () => AlwaysAllowSpectators); } } }

        bool autoBalance;
        [Description("if the server should autobalance ")]
        public bool AutoBalance { get { return autoBalance; } set { if (value != autoBalance) { autoBalance = value; PropertyNotifier.Notify(PropertyChanged, () => AutoBalance); } } }

        bool commander;
        [Description("if commander is allowed or not on the game server")]
        public bool Commander { get { return commander; } set { if (value != commander) { commander = value; PropertyNotifier.Notify(PropertyChanged, () => Commander); } } }

        bool forceReloadWholeMags;
        [Description("throw away rest of mag on reload")]
        public bool ForceReloadWholeMags { get { return forceReloadWholeMags; } set { if (value != forceReloadWholeMags) { forceReloadWholeMags = value; PropertyNotifier.Notify(PropertyChanged, () => ForceReloadWholeMags); } } }

        bool friendlyFire;
        [Description("if the server should allow team damage ")]
        public bool FriendlyFire { get { return friendlyFire; } set { if (value != friendlyFire) { friendlyFire = value; PropertyNotifier.Notify(PropertyChanged, () => FriendlyFire); } } }

        bool hitIndicatorsEnabled;
        [Description("whether hit indicators are enabled or not")]
        public bool HitIndicatorsEnabled { get { return hitIndicatorsEnabled; } set { if (value != hitIndicatorsEnabled) { hitIndicatorsEnabled = value; PropertyNotifier.Notify(PropertyChanged, () => HitIndicatorsEnabled); } } }

        bool hud;
        [Description("if HUD is enabled ")]
        public bool Hud { get { return hud; } set { if (value != hud) { hud = value; PropertyNotifier.Notify(PropertyChanged, () => Hud); } } }

        int idleBanRounds;
        [Description("how many rounds idle timeout should ban (if at all)")]
        public int IdleBanRounds { get { return idleBanRounds; } set { if (value != idleBanRounds) { idleBanRounds = value; PropertyNotifier.Notify(PropertyChanged, () => IdleBanRounds); } } }

        /// <summary>
        /// Starts at 10 * 1000 from the constructor.
        /// </summary>
        int idleTimeout;
        [Description("idle timeout")]
        public int IdleTimeout { get { return idleTimeout; } set { if (value != idleTimeout) { idleTimeout = value; PropertyNotifier.Notify(PropertyChanged, () => IdleTimeout); } } }

        bool killCam;
        [Description("if killcam is enabled ")]
        public bool KillCam { get { return killCam; } set { if (value != killCam) { killCam = value; PropertyNotifier.Notify(PropertyChanged, () => KillCam); } } }

        bool miniMap;
        [Description("if minimap is enabled ")]
        public bool MiniMap { get { return miniMap; } set { if (value != miniMap) { miniMap = value; PropertyNotifier.Notify(PropertyChanged, () => MiniMap); } } }

        bool miniMapSpotting;
        [Description("if spotted targets are visible on the minimap")]
        public bool MiniMapSpotting { get { return miniMapSpotting; } set { if (value != miniMapSpotting) { miniMapSpotting = value; PropertyNotifier.Notify(PropertyChanged, () => MiniMapSpotting); } } }

        bool nameTag;
        [Description("if nametags should be displayed ")]
        public bool NameTag { get { return nameTag; } set { if (value != nameTag) { nameTag = value; PropertyNotifier.Notify(PropertyChanged, () => NameTag); } } }

        bool onlySquadLeaderSpawn;
        [Description("if players can only spawn on their squad leader")]
        public bool OnlySquadLeaderSpawn { get { return onlySquadLeaderSpawn; } set { if (value != onlySquadLeaderSpawn) { onlySquadLeaderSpawn = value; PropertyNotifier.Notify(PropertyChanged, () => OnlySquadLeaderSpawn); } } }

        bool regenerateHealth;
        [Description("if health regeneration should be active")]
        public bool RegenerateHealth { get { return regenerateHealth; } set { if (value != regenerateHealth) { regenerateHealth = value; PropertyNotifier.Notify(PropertyChanged, () => RegenerateHealth); } } }

        /// <summary>
        /// Constructor default is 30.
        /// </summary>
        int roundLockdownCountdown;
        [Description("Time in seconds of pre-round phase, minimum 10")]
        public int RoundLockdownCountdown { get { return roundLockdownCountdown; } set { if (value != roundLockdownCountdown) { roundLockdownCountdown = value; PropertyNotifier.Notify(PropertyChanged, () => RoundLockdownCountdown); } } }

        int roundWarmupTimeout;
        [Description("Time in seconds before round starts without readying up")]
        public int RoundWarmupTimeout { get { return roundWarmupTimeout; } set { if (value != roundWarmupTimeout) { roundWarmupTimeout = value; PropertyNotifier.Notify(PropertyChanged, () => RoundWarmupTimeout); } } }

        /// <summary>
        /// Whenever ApplyToServer sends this variable, it also sends RoundStartPlayerCount in the
        /// next batch entry.
        /// </summary>
        int roundRestartPlayerCount;
        [Description("minimum numbers of players to go from in-round to preround - 1 is minimum and RoundStartPlayerCount will have to be more")]
        public int RoundRestartPlayerCount { get { return roundRestartPlayerCount; } set { if (value != roundRestartPlayerCount) { roundRestartPlayerCount = value; PropertyNotifier.Notify(PropertyChanged, () => RoundRestartPlayerCount); } } }

        int roundStartPlayerCount;
        [Description("minimum numbers of players to go from preround to in-round ")]
        public int RoundStartPlayerCount { get { return roundStartPlayerCount; } set { if (value != roundStartPlayerCount) { roundStartPlayerCount = value; PropertyNotifier.Notify(PropertyChanged, () => RoundStartPlayerCount); } } }

        bool vehicleSpawnAllowed;
        [Description("whether vehicles should spawn in-game ")]
        public bool VehicleSpawnAllowed { get { return vehicleSpawnAllowed; } set { if (value != vehicleSpawnAllowed) { vehicleSpawnAllowed = value; PropertyNotifier.Notify(PropertyChanged, () => VehicleSpawnAllowed); } } }
        #endregion

        #region Percent Ratios
        /// <summary>
        /// The Ratios properties are integer percentages, and the constructor sets all of them to
        /// 100.
        /// </summary>
        int bulletDamage;
        [Category("Ratios"),
        Description("bullet damage scale factor (percent)")]
        public int BulletDamage { get { return bulletDamage; } set { if (value != bulletDamage) { bulletDamage = value; PropertyNotifier.Notify(PropertyChanged, () => BulletDamage); } } }

        int gameModeCounter;
        [Category("Ratios"),
        Description("ticket/score scale factor (percent)")]
        public int GameModeCounter { get { return gameModeCounter; } set { if (value != gameModeCounter) { gameModeCounter = value; PropertyNotifier.Notify(PropertyChanged, () => GameModeCounter); } } }

        int playerRespawnTime;
        [Category("Ratios"),
        Description("player respawn time scale factor (percent)")]
        public int PlayerRespawnTime { get { return playerRespawnTime; } set { if (value != playerRespawnTime) { playerRespawnTime = value; PropertyNotifier.Notify(PropertyChanged, () => PlayerRespawnTime); } } }

        int roundTimeLimit;
        [Category("Ratios"),
        Description("time limit scale factor (percent)")]
        public int RoundTimeLimit { get { return roundTimeLimit; } set { if (value != roundTimeLimit) { roundTimeLimit = value; PropertyNotifier.Notify(PropertyChanged, () => RoundTimeLimit); } } }

        int soldierHealth;
        [Category("Ratios"),
        Description("soldier max health scale factor (percent)")]
        public int SoldierHealth { get { return soldierHealth; } set { if (value != soldierHealth) { soldierHealth = value; PropertyNotifier.Notify(PropertyChanged, () => SoldierHealth); } } }

        int vehicleSpawnDelay;
        [Category("Ratios"),
        Description("vehicle spawn delay scale factor (percent)")]
        public int VehicleSpawnDelay { get { return vehicleSpawnDelay; } set { if (value != vehicleSpawnDelay) { vehicleSpawnDelay = value; PropertyNotifier.Notify(PropertyChanged, () => VehicleSpawnDelay); } } }
        #endregion

        #region Enums
        /// <summary>
        /// The members count up from Default = -1, so US = 0, RU = 1 and CN = 2. GetValueAsString
        /// writes this type as its integer, and SetValueFromString reads it back from an integer
        /// string.
        /// </summary>
        public enum FactionOverrideEnum
        {
            Default = -1,
            US,
            RU,
            CN
        };

        /// <summary>
        /// ToString gives the lower-case member name, for example "stats", and SetValueFromString
        /// parses it case-insensitively.
        /// </summary>
        public enum UnlockModeEnum
        {
            all,
            common,
            stats,
            none
        }
        #endregion

        #region Unlock mode
        /// <summary>
        /// Only the first four members exist. Parsing any other name leaves the current value
        /// unchanged.
        /// </summary>
        UnlockModeEnum unlockMode;
        [Description("Which group of weapons/unlock should be available to players on an unranked server")]
        public UnlockModeEnum UnlockMode { get { return unlockMode; } set { if (value != unlockMode) { unlockMode = value; PropertyNotifier.Notify(PropertyChanged, () => UnlockMode); } } }
        #endregion 
        #region Overrides

        /// <summary>
        /// MemberwiseClone copies every field, including the PropertyChanged delegate, so the copy
        /// starts with the same subscribers. Strings are shared, which is harmless because they are
        /// immutable.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        #endregion

        #region Methods
        /// <summary>
        /// Sends the property whose name equals the given name, or every public property that is not
        /// read-only when the name is empty. Returns true only if every flag in the batch reply is true, so an empty
        /// reply also counts as success.
        /// </summary>
        public bool ApplyToServer(ServerConnection conn, string name)
        {
            // Each entry is a two-element array: the server variable name and its value as text.
            List<string[]> varValues = new List<string[]>();
            // Reflection does not promise a fixed property order, so batch order can vary.
            var properties = typeof(ServerSettings).GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var prop in properties)
            {
                // A non-empty name must match the C# property name exactly, leading underscore
                // included (for example "_3pCam"). In that case the ReadOnly check is skipped, so
                // a read-only property can still be sent by name.
                if (name == prop.Name || (name == string.Empty && !Attribute.IsDefined(prop, typeof(ReadOnlyAttribute))))
                {
                    // For example "MaxPlayers" becomes "vars.maxPlayers" and "_3dSpotting" becomes
                    // "vars.3dSpotting".
                    string var = prop.Name.TrimStart('_');
                    var = "vars." + var.Substring(0, 1).ToLower() + var.Substring(1);
                    varValues.Add(new string[] { var, GetValueAsString(prop) });

                    // Pairs the two player counts. With name "RoundRestartPlayerCount" the batch
                    // is vars.roundRestartPlayerCount then vars.roundStartPlayerCount. With an
                    // empty name, roundStartPlayerCount is also added by its own loop pass, so it
                    // can appear twice.
                    if (var == "vars.roundRestartPlayerCount") // this variable must also be set
                        varValues.Add(new string[] { "vars.roundStartPlayerCount", RoundStartPlayerCount.ToString() });
                }
            }

            bool succ = true;
            // The batch is sent even when no property matched and the list is empty.
            bool[] ret = conn.SendBatchFlags(varValues.ToArray());
            // ANDs every flag together: one false among true, true, false gives false.
            foreach (var r in ret)
                succ = succ && r;

            return succ;            
        }

        public bool ReadFromServer(ServerConnection conn, bool onlyReadOnConnects)
        {
            // Returns false before building any request when there is no live connection.
            if (conn == null || !conn.IsConnected())
                return false;

            bool succ = true;
            List<string[]> varValues = new List<string[]>();
            // Kept in step with varValues so that reply i belongs to checkedProperties[i]. The
            // reply array must line up with it by index and must not be longer.
            List<PropertyInfo> checkedProperties = new List<PropertyInfo>();

            var properties = typeof(ServerSettings).GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var prop in properties)
            {
                string var = prop.Name.TrimStart('_');
                bool checkOnConnect = false;
                // Attributes are scanned only in connect-only mode. Otherwise checkOnConnect stays
                // false, and the test below lets every property through.
                if (onlyReadOnConnects)
                {
                    // only check properties that have the ReadOnConnect attribute
                    object[] attrs = prop.GetCustomAttributes(true);
                    foreach (var attr in attrs)
                    {
                        if (attr is ReadOnConnectAttribute)
                            checkOnConnect = true;
                    }
                }

                // When onlyReadOnConnects is false, every public property is requested, including
                // the read-only ones.
                if (!onlyReadOnConnects || checkOnConnect)
                {
                    var = "vars." + var.Substring(0, 1).ToLower() + var.Substring(1);
                    // A one-element entry asks for the variable's current value.
                    varValues.Add(new string[] { var });
                    checkedProperties.Add(prop);
                }
            }

            string[][] result = conn.SendBatch(varValues.ToArray());
            // Replies are taken by index, not by variable name.
            for (int i = 0; i < result.Length; i++)
            {
                // A usable reply has "OK" first and the value second, so ["OK","64"] for
                // vars.maxPlayers sets MaxPlayers to 64. Any other reply clears succ, but the loop
                // still applies the remaining replies. A value that int, float or bool parsing
                // rejects throws out of this method.
                if (result[i] != null && result[i].Length > 1 && result[i][0] == "OK")
                    SetValueFromString(checkedProperties[i], result[i][1]);
                else
                    succ = false;
            }

            return succ;
        }

        /// <summary>
        /// Saves all properties as xml attributes
        /// </summary>
        public void Save(XmlWriter writer)
        {
            // Writes attributes only, so the caller must already have started the element they
            // belong to.
            var properties = typeof(ServerSettings).GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var prop in properties)
            {
                // Attribute names are the C# property names, underscores included. A null string
                // is written as an empty attribute, so Load gives it back as "" rather than null.
                writer.WriteAttributeString(prop.Name, GetValueAsString(prop));
            }
        }

        /// <summary>
        /// Load all properties as string, but convert to acctual type when setting values
        /// </summary>
        public void Load(XmlNode node)
        {
            // Reads the same attribute names that Save writes.
            var properties = typeof(ServerSettings).GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var prop in properties)
            {
                // A missing attribute leaves the current value, for example a constructor default,
                // untouched. Present values go through the setters and raise PropertyChanged where
                // they differ.
                if (node.Attributes[prop.Name] != null)
                    SetValueFromString(prop, node.Attributes[prop.Name].Value);
            }
        }

        private string GetValueAsString(PropertyInfo prop)
        {
            // Floats use invariant formatting to match the invariant float.Parse in
            // SetValueFromString.
            if (prop.PropertyType == typeof(float))
                return ((float)prop.GetValue(this, null)).ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            // The enum is unboxed as int, so Default is written as "-1".
            if (prop.PropertyType == typeof(FactionOverrideEnum))
                return ((int)prop.GetValue(this, null)).ToString();
            // Other types use ToString. Bools give "True" or "False", which bool.Parse reads back
            // regardless of case, and UnlockModeEnum gives its member name.
            object o = prop.GetValue(this, null);
            if (o != null)
                return o.ToString();
            // Only a null string property reaches here.
            return string.Empty;
        }

        private void SetValueFromString(PropertyInfo prop, string value)
        {
            // Properties without a setter are skipped silently.
            if (prop.CanWrite)
            {
                // Types outside this chain are ignored. The string, int, float and bool branches
                // let parse errors propagate to the caller.
                if (prop.PropertyType == typeof(string))
                    prop.SetValue(this, value, null);
                else if (prop.PropertyType == typeof(int))
                    prop.SetValue(this, int.Parse(value), null);
                else if (prop.PropertyType == typeof(float))
                    prop.SetValue(this, float.Parse(value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat), null);
                else if (prop.PropertyType == typeof(bool))
                    prop.SetValue(this, bool.Parse(value), null);
                else if (prop.PropertyType == typeof(UnlockModeEnum))
                {
                    // A bad unlock mode is swallowed here, unlike a bad int or bool, so one stray
                    // value does not stop the rest of a Load or ReadFromServer.
                    try
                    {
                        // Enum.Parse also accepts numeric text, so "1" maps to common.
                        prop.SetValue(this, UnlockModeEnum.Parse(typeof(UnlockModeEnum), value, true), null);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (prop.PropertyType == typeof(FactionOverrideEnum))
                {
                    // A non-numeric value is swallowed and the property keeps its current value.
                    try
                    {
                        // The cast does not check range, so an integer such as 7 is stored even
                        // though no member has that value.
                        prop.SetValue(this, (FactionOverrideEnum)int.Parse(value), null);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        #endregion
    }
}
