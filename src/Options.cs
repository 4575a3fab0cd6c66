/*
 * Saves the program options and the server list to an XML file named after the executable, reads
 * them back, and fetches an update notice from the online service. ConfigStore keeps this state in
 * static fields shared across the program. Save writes each server as a connection element with a
 * nested settingsdialog, then the warcon options and, if any, the player table. Load clears the
 * server list and reads the file in one of two layouts. SettingsBuffer holds the service's raw
 * answer, so CheckForUpdatesCmd has to run before RetrieveSettings can show anything.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.IO;
using System.Net;
using System.Reflection;
using System.Xml;

public sealed class SettingsBuffer
{
    /// <summary>
    /// Raw text of the last answer; empty after a failed request or an empty reply.
    /// </summary>
    private string content;
    private string header = string.Empty;
    private string body = string.Empty;
    private string footer = string.Empty;
    private string extra = string.Empty;

    /// <summary>
    /// Asks the online service for its answer; any failure leaves the buffer empty.
    /// </summary>
    public void CheckForUpdatesCmd(string url)
    {
        // Cleared before the request, so a failure never leaves the answer of an earlier call
        // behind.
        content = string.Empty;
        try
        {
            WebRequest request = WebRequest.Create(url);
            // In milliseconds, so GetResponse gives up after three seconds and the catch below
            // takes over.
            request.Timeout = 3000;
            WebResponse response = request.GetResponse();
            TextReader reader = new StreamReader(response.GetResponseStream());
            content = reader.ReadToEnd();
            reader.Close();
            response.Close();
        }
        catch (Exception)
        {
            content = string.Empty;
        }
    }

    /// <summary>
    /// Reads the answer: the version on its first line, the service's message after it. A newer
    /// version than the running one is told to the user.
    /// </summary>
    public void RetrieveSettings()
    {
        // With no answer, header and body keep whatever they held before.
        if (string.IsNullOrEmpty(content))
        {
            return;
        }
        // Split into at most two parts, so only the first newline counts: a three-line answer
        // yields the first line as header and the other two, with their newline kept, as body.
        string[] parts = content.Split(new char[] { '\n' }, 2);
        header = parts[0].Trim();
        body = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        Version latest;
        if (Version.TryParse(header, out latest) && latest > Assembly.GetExecutingAssembly().GetName().Version)
        {
            MessageBox.Show("WaRCon " + header + " is available." + Environment.NewLine + body);
        }
    }
}

public sealed class ConfigStore
{
    /// <summary>
    /// Shared by every user of ConfigStore; Load fills Settings and Servers in place rather than
    /// replacing them.
    /// </summary>
    public static ProgramSettings Settings = new ProgramSettings();
    public static List<AppSettings> Servers = new List<AppSettings>();
    /// <summary>
    /// Each TrackerBase takes this same instance in its constructor.
    /// </summary>
    public static SettingsBuffer Storage = new SettingsBuffer();
    /// <summary>
    /// Maps a player name to an integer type, saved as renameplayers/player elements. Load adds to
    /// it without clearing, so a name read again takes the newer value.
    /// </summary>
    public static Dictionary<string, int> Levels = new Dictionary<string, int>();

    public static string GetBasePath()
    {
        // For an assembly at dir/tool.exe this returns dir/tool, and Save and Load append
        // -options.xml to reach dir/tool-options.xml.
        string basePath = Assembly.GetExecutingAssembly().Location;

        return Path.Combine(Path.GetDirectoryName(basePath),
                            Path.GetFileNameWithoutExtension(basePath));
    }

    public static void Save()
    {
        XmlWriter xml = null;
        try
        {
            // Overwrites the options file from scratch in UTF-8. Booleans below are written with
            // ToString as True or False, which Boolean.Parse in Load reads back.
            xml = new XmlTextWriter(ConfigStore.GetBasePath() + "-options.xml", System.Text.Encoding.UTF8);

            xml.WriteStartDocument();
            xml.WriteStartElement("options");

            foreach (AppSettings ai in Servers)
            {
                xml.WriteStartElement("connection");
                xml.WriteAttributeString("name", ai.Name);
                xml.WriteAttributeString("address", ai.Address);
                xml.WriteAttributeString("password", ai.Password);
                xml.WriteAttributeString("port", ai.Port.ToString());
                xml.WriteAttributeString("autoconnect",	ai.AutoConnect.ToString());
                xml.WriteAttributeString("forceservers", ai.ForceServerSettings.ToString());
                xml.WriteAttributeString("forcedtickets", ai.ForcedTickets.ToString());
                xml.WriteAttributeString("forcedtime", ai.ForcedTime.ToString());
                xml.WriteAttributeString("admins", ai.Admins);
                xml.WriteAttributeString("superadmins", ai.SuperAdmins);
                xml.WriteAttributeString("spectators", ai.Spectators);

                // Each server's dialog settings are nested in its own connection element, the
                // layout that Load's second pass expects.
                xml.WriteStartElement("settingsdialog");
                ai.ServerSettings.Save(xml);
                xml.WriteEndElement();

                xml.WriteEndElement();
            }

            xml.WriteStartElement("warcon");
            xml.WriteAttributeString("autorefresh", Settings.AutoRefresh.ToString());
            xml.WriteAttributeString("connectionpriority", Settings.ConnectionPriority.ToString());
            xml.WriteAttributeString("writelog", Settings.WriteLog.ToString());
            xml.WriteAttributeString("writerawlog", Settings.WriteRawLog.ToString());
            xml.WriteAttributeString("onlineserviceurl", Settings.OnlineServiceURL);
            xml.WriteAttributeString("trackgolive", Settings.TrackGoLive.ToString());
            xml.WriteAttributeString("selectedcontroller", Settings.SelectedController.ToString());
            xml.WriteAttributeString("autosavetime", Settings.AutoSaveTime.ToString());
            xml.WriteEndElement();

            // The player table is written only when it has entries, and Load treats a missing one
            // as empty.
            if (Levels.Count > 0)
            {
                xml.WriteStartElement("renameplayers");
                
                foreach (KeyValuePair<string, int> kv in Levels)
                
                {
                   xml.WriteStartElement("player");
                   xml.WriteAttributeString("name", kv.Key);
                   xml.WriteAttributeString("type", kv.Value.ToString());
                   xml.WriteEndElement();
                }

                xml.WriteEndElement();
            }

            xml.WriteEndElement();
            xml.WriteEndDocument();
            xml.Close();
        }
        catch (Exception)
        {
            // Any failure while writing lands here, so the options file may be left partly
            // written; the file is closed so a later save can write it again.
            if (xml != null) xml.Close();
            MessageBox.Show("Error writing " + ConfigStore.GetBasePath() + "-options.xml!");
            return;
        }
    }

    #region -- XmlLoad helpers --
    /// <summary>
    /// Leaves destStr unchanged when the attribute is absent, so the caller's default survives.
    /// </summary>
    static void XmlLoadStr(XmlNode xml, string attrname, ref string destStr)
    {
        if (xml.Attributes[attrname] != null)
        {
           destStr = xml.Attributes[attrname].Value;
        }
    }

    /// <summary>
    /// A missing attribute, or a value Int32.Parse rejects such as 12a or one beyond the int range,
    /// leaves destInt as it was.
    /// </summary>
    static void XmlLoadInt(XmlNode xml, string attrname, ref int destInt)
    {
        if (xml.Attributes[attrname] != null)
        {
            try
            {
                destInt = Int32.Parse(xml.Attributes[attrname].Value);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Boolean.Parse takes True or False in any case, with surrounding spaces allowed; anything
    /// else leaves destBool unchanged.
    /// </summary>
    static void XmlLoadBool(XmlNode xml, string attrname, ref bool destBool)
    {
        if (xml.Attributes[attrname] != null)
        {
            try
            {
                destBool = Boolean.Parse(xml.Attributes[attrname].Value);
            }
            catch
            {
            }
        }
    }
    #endregion

    /// <summary>
    /// Returns false when the file is missing, cannot be parsed, or a value in the first layout
    /// fails to convert. The server list is emptied in every case before reading.
    /// </summary>
    public static bool Load()
    {
        Servers.Clear();

        if (!File.Exists(ConfigStore.GetBasePath() + "-options.xml"))
        {
            return false;
        }

        XmlDocument xDoc = new XmlDocument();
        // With no resolver, the XmlDocument does not fetch external resources, such as a
        // referenced DTD, while loading.
        xDoc.XmlResolver = null;
        try
        {
            xDoc.Load(ConfigStore.GetBasePath() + "-options.xml");
        }
        catch
        {
            return false;
        }

        try
        {
            // Entries lacking either attribute, or with a non-integer type, are skipped. Any other
            // error here is ignored so the rest of the file still loads.
            foreach (XmlNode xNode in xDoc.SelectNodes("/options/renameplayers/player"))
            {
                if (xNode.Attributes["name"] != null && xNode.Attributes["type"] != null)
                {
                    int x;
                    if (int.TryParse(xNode.Attributes["type"].Value, out x))
                    {
                        Levels[xNode.Attributes["name"].Value] = x;
                    }
                }
            }
        }
        catch
        {
        }
        
        try
        {
            XmlNode xWarCon = xDoc.SelectSingleNode("/options/warcon");
            XmlNode xSettings = xDoc.SelectSingleNode("/options/settingsdialog");

            // The first layout has one settingsdialog directly under options. Admins, spectators
            // and the forced values then come from the warcon element and are the same for every
            // server.
            if (xWarCon != null && xSettings != null)
            {
                foreach (XmlNode xConnection in xDoc.SelectNodes("/options/connection"))
                {
                    AppSettings ai = new AppSettings();
                    // Added before its fields are filled, so if a later Parse throws, the list
                    // keeps this partly read entry while Load returns false.
                    Servers.Add(ai);

                    if (xConnection.Attributes["address"] != null)
                    {
                        ai.Address = xConnection.Attributes["address"].Value;
                    }

                    if (xConnection.Attributes["port"] != null)
                    {
                        // Int32.Parse throws on a malformed port, which sends this layout to the
                        // catch that returns false.
                        ai.Port = Int32.Parse(xConnection.Attributes["port"].Value);
                    }

                    if (xConnection.Attributes["name"] != null)
                    {
                        ai.Name = xConnection.Attributes["name"].Value;
                    }

                    if (xConnection.Attributes["password"] != null)
                    {
                        ai.Password = xConnection.Attributes["password"].Value;
                    }

                    if (xWarCon.Attributes["admins"] != null)
                    {
                        ai.Admins = xWarCon.Attributes["admins"].Value;
                    }

                    if (xWarCon.Attributes["superadmins"] != null)
                    {
                        ai.SuperAdmins = xWarCon.Attributes["superadmins"].Value;
                    }

                    if (xWarCon.Attributes["spectators"] != null)
                    {
                        ai.Spectators = xWarCon.Attributes["spectators"].Value;
                    }

                    if (xWarCon.Attributes["forceservers"] != null)
                    {
                        ai.ForceServerSettings = Boolean.Parse(xWarCon.Attributes["forceservers"].Value);
                    }

                    if (xWarCon.Attributes["forcedtickets"] != null)
                    {
                        ai.ForcedTickets = Int32.Parse(xWarCon.Attributes["forcedtickets"].Value);
                    }

                    if (xWarCon.Attributes["forcedtime"] != null)
                    {
                        ai.ForcedTime = Int32.Parse(xWarCon.Attributes["forcedtime"].Value);
                    }


                    // Turns the whitespace-separated lists into one name per line, as Normalize
                    // below does.
                    ai.Admins = Normalize(ai.Admins);
                    ai.SuperAdmins = Normalize(ai.SuperAdmins);
                    ai.Spectators = Normalize(ai.Spectators);
                    // Every server loads from the same shared node.
                    ai.ServerSettings.Load(xSettings);
                }

                if (xWarCon.Attributes["writelog"] != null)
                {
                    Settings.WriteLog = Boolean.Parse(xWarCon.Attributes["writelog"].Value);
                }

                if (xWarCon.Attributes["writerawlog"] != null)
                {
                    Settings.WriteRawLog = Boolean.Parse(xWarCon.Attributes["writerawlog"].Value);
                }

                if (xWarCon.Attributes["onlineserviceurl"] != null)
                {
                    Settings.OnlineServiceURL = xWarCon.Attributes["onlineserviceurl"].Value;
                }

                if (xWarCon.Attributes["autorefresh"] != null)
                {
                    Settings.AutoRefresh = Int32.Parse(xWarCon.Attributes["autorefresh"].Value);
                }

                if (xWarCon.Attributes["connectionpriority"] != null)
                {
                    Settings.ConnectionPriority = Int32.Parse(xWarCon.Attributes["connectionpriority"].Value);
                }

                // This layout returns before selectedcontroller, trackgolive and autosavetime are
                // read, and autoconnect is not read for its servers.
                return true;
            }
        }
        catch
        {
            return false;
        }

        // Second layout: every server value, including the dialog settings, is read from each
        // connection element itself.
        try
        {
            foreach (XmlNode xConnection in xDoc.SelectNodes("/options/connection"))
            {
                AppSettings ai = new AppSettings();
                Servers.Add(ai);

                if (xConnection.Attributes["address"] != null)
                {
                    ai.Address = xConnection.Attributes["address"].Value;
                }

                if (xConnection.Attributes["port"] != null)
                {
                    ai.Port = Int32.Parse(xConnection.Attributes["port"].Value);
                }

                if (xConnection.Attributes["name"] != null)
                {
                    ai.Name = xConnection.Attributes["name"].Value;
                }

                if (xConnection.Attributes["password"] != null)
                {
                    ai.Password = xConnection.Attributes["password"].Value;
                }

                if (xConnection.Attributes["autoconnect"] != null)
                {
                    ai.AutoConnect = Boolean.Parse(xConnection.Attributes["autoconnect"].Value);
                }

                if (xConnection.Attributes["admins"] != null)
                {
                    ai.Admins = xConnection.Attributes["admins"].Value;
                }

                if (xConnection.Attributes["superadmins"] != null)
                {
                    ai.SuperAdmins = xConnection.Attributes["superadmins"].Value;
                }

                if (xConnection.Attributes["spectators"] != null)
                {
                    ai.Spectators = xConnection.Attributes["spectators"].Value;
                }

                if (xConnection.Attributes["forceservers"] != null)
                {
                    ai.ForceServerSettings = Boolean.Parse(xConnection.Attributes["forceservers"].Value);
                }

                if (xConnection.Attributes["forcedtickets"] != null)
                {
                    ai.ForcedTickets = Int32.Parse(xConnection.Attributes["forcedtickets"].Value);
                }

                if (xConnection.Attributes["forcedtime"] != null)
                {
                    ai.ForcedTime = Int32.Parse(xConnection.Attributes["forcedtime"].Value);
                }

                ai.Admins = Normalize(ai.Admins);
                ai.SuperAdmins = Normalize(ai.SuperAdmins);
                ai.Spectators = Normalize(ai.Spectators);

                // A failure in one server's dialog settings is ignored, so the remaining
                // connections still load.
                try
                {
                    XmlNode xNodeConfigBox = xConnection.SelectSingleNode("settingsdialog");
                    if (xNodeConfigBox != null)
                    {
                        ai.ServerSettings.Load(xNodeConfigBox);
                    }
                }
                catch
                {
                }
            }

            // Without a warcon element, xOptions is null and the next access throws into the catch
            // below, after the servers are already read.
            XmlNode xOptions = xDoc.SelectSingleNode("/options/warcon");

            if (xOptions.Attributes["selectedcontroller"] != null)
            {
                Settings.SelectedController = Int32.Parse(xOptions.Attributes["selectedcontroller"].Value);
            }

            if (xOptions.Attributes["writelog"] != null)
            {
                Settings.WriteLog = Boolean.Parse(xOptions.Attributes["writelog"].Value);
            }

            if (xOptions.Attributes["writerawlog"] != null)
            {
                Settings.WriteRawLog = Boolean.Parse(xOptions.Attributes["writerawlog"].Value);
            }

            if (xOptions.Attributes["onlineserviceurl"] != null)
            {
                Settings.OnlineServiceURL = xOptions.Attributes["onlineserviceurl"].Value;
            }

            if (xOptions.Attributes["autorefresh"] != null)
            {
                Settings.AutoRefresh = Int32.Parse(xOptions.Attributes["autorefresh"].Value);
            }

            if (xOptions.Attributes["connectionpriority"] != null)
            {
                Settings.ConnectionPriority = Int32.Parse(xOptions.Attributes["connectionpriority"].Value);
            }

            if (xOptions.Attributes["trackgolive"] != null)
            {
                Settings.TrackGoLive = Boolean.Parse(xOptions.Attributes["trackgolive"].Value);
            }

            if (xOptions.Attributes["autosavetime"] != null)
            {
                Settings.AutoSaveTime = Int32.Parse(xOptions.Attributes["autosavetime"].Value);

            }
        }
        catch
        {
        }

        // Returns true even if reading stopped part way in the second layout, keeping whatever was
        // read before the error.
        return true;
    }

    /// <summary>
    /// Splits on spaces, tabs and line breaks, drops empty pieces and puts each name on its own
    /// line: "  bob  alice " becomes bob and alice, each followed by Environment.NewLine. A blank
    /// list gives an empty string, and a null one throws.
    /// </summary>
    public static string Normalize(string stringlist)
    {

        string[] stringarray = stringlist.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        StringBuilder stringlistConverted = new StringBuilder();

        foreach (string curString in stringarray)
        {
             stringlistConverted.AppendLine(curString);
        }

        return stringlistConverted.ToString();

    }
}
