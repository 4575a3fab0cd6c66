/*
 * Checks how ConfigStore saves and loads the options file, including an older file layout, and how
 * ResourceLoader reads tables and matches names. ConfigStore's state is static and shared by every
 * test, so the constructor deletes the file and resets the settings, servers and levels before
 * each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public sealed class OptionsTests
{
    /// <summary>
    /// The options file is the base path with -options.xml appended.
    /// </summary>
    private readonly string file = ConfigStore.GetBasePath() + "-options.xml";

    public OptionsTests()
    {
        File.Delete(file);
        ConfigStore.Settings = new ProgramSettings();
        ConfigStore.Servers.Clear();
        ConfigStore.Levels.Clear();
    }

    [Fact]
    public void SaveThenLoad()
    {
        AppSettings first = new AppSettings { Name = "One", Address = "host", Admins = "A\r\n", AutoConnect = true, ForcedTickets = 150 };
        first.ServerSettings.MaxPlayers = 10;
        // Clone must copy ServerSettings as well, since second's MaxPlayers of 20 must not change
        // first's 10.
        AppSettings second = (AppSettings)first.Clone();
        second.Name = "Two";
        second.ServerSettings.MaxPlayers = 20;
        ConfigStore.Servers.AddRange(new AppSettings[] { first, second });
        ConfigStore.Settings.SelectedController = 1;
        ConfigStore.Settings.TrackGoLive = true;
        ConfigStore.Settings.AutoSaveTime = 5;
        ConfigStore.Levels["Zed"] = 2;
        ConfigStore.Save();

        ConfigStore.Settings = new ProgramSettings();
        ConfigStore.Levels.Clear();
        // Loading into fresh objects must bring back every saved value; Port was never set, so it
        // loads as the default 48888, and Admins comes back normalized.
        Assert.True(ConfigStore.Load());
        Assert.Equal(2, ConfigStore.Servers.Count);
        Assert.Equal("Two", ConfigStore.Servers[1].Name);
        Assert.Equal(10, ConfigStore.Servers[0].ServerSettings.MaxPlayers);
        Assert.Equal(20, ConfigStore.Servers[1].ServerSettings.MaxPlayers);
        Assert.Equal(48888, ConfigStore.Servers[1].Port);
        Assert.True(ConfigStore.Servers[0].AutoConnect);
        Assert.Equal(150, ConfigStore.Servers[0].ForcedTickets);
        Assert.Equal(ConfigStore.Normalize("A"), ConfigStore.Servers[0].Admins);
        Assert.Equal(1, ConfigStore.Settings.SelectedController);
        Assert.True(ConfigStore.Settings.TrackGoLive);
        Assert.Equal(5, ConfigStore.Settings.AutoSaveTime);
        Assert.Equal(2, ConfigStore.Levels["Zed"]);
    }

    [Fact]
    public void LoadsTheOlderLayoutAndAMissingFile()
    {
        // With the file deleted, Load returns false.
        Assert.False(ConfigStore.Load());
        // In the older layout, a space-separated admin list becomes one name per line, each ending
        // with Environment.NewLine, and autorefresh='2' loads as an AutoRefresh of 5.
        File.WriteAllText(file, "<options><connection name='Old' port='1234'/><settingsdialog MaxPlayers='12'/>"
            + "<warcon admins='A B' superadmins='C' forceservers='True' autorefresh='2'/></options>");
        Assert.True(ConfigStore.Load());
        AppSettings old = ConfigStore.Servers[0];
        Assert.Equal(1234, old.Port);
        Assert.Equal("A" + Environment.NewLine + "B" + Environment.NewLine, old.Admins);
        Assert.Equal(ConfigStore.Normalize("C"), old.SuperAdmins);
        Assert.True(old.ForceServerSettings);
        Assert.Equal(12, old.ServerSettings.MaxPlayers);
        Assert.Equal(5, ConfigStore.Settings.AutoRefresh);
        // Whitespace alone normalizes to an empty string.
        Assert.Equal(string.Empty, ConfigStore.Normalize(" \t\r\n"));
    }

    [Fact]
    public void ReadsTablesAndFindsMatches()
    {
        string[][] rows = ResourceLoader.ReadCsv("rules.csv");
        Assert.Equal(2, rows.Length);
        Assert.Equal(new string[] { "a", "b" }, rows[0]);
        Assert.Equal(new string[] { "c", "d" }, rows[1]);
        ServerController controller = new ServerController();
        // Templates and Aliases are filled when the controller is constructed.
        Assert.Equal(new string[] { "name", "player", "perm" }, controller.Templates[2].Parameters.ToArray());
        Assert.Equal("Siege", controller.Aliases[1].Value);

        List<string> names = new List<string>(new string[] { "Alpha", "Alphabet", "Bravo" });
        string message;
        // An exact, case-insensitive match wins over Alphabet, which also contains alpha; a
        // substring found in only one name gives that name's index and an empty message.
        Assert.Equal(0, ResourceLoader.FindMatch(names, "ALPHA", out message));
        Assert.Equal(1, ResourceLoader.FindMatch(names, "bet", out message));
        Assert.Equal(string.Empty, message);
        // Several matches give -2 and a message in WPF text markup listing them, while no match
        // gives -1 and lists every name.
        Assert.Equal(-2, ResourceLoader.FindMatch(names, "alp", out message));
        Assert.Equal("Choose among alp<Bold FontStyle=\"Oblique\">(?)</Bold><LineBreak/>Alpha<LineBreak/>Alphabet", message);
        Assert.Equal(-1, ResourceLoader.FindMatch(names, "zed", out message));
        Assert.Equal("Not found!<LineBreak/>Avaible:<LineBreak/>Alpha<LineBreak/>Alphabet<LineBreak/>Bravo", message);
    }
}
