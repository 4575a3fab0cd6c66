using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public sealed class ControllerTests : Session
{
    [Fact]
    public void ConnectsReadsTheVariablesAndWritesTheLogs()
    {
        // A wrong password must make Connect fail and put the invalid-password line in the log;
        // the same controller then connects once the right password is set.
        controller.ServerInfo.Password = "wrong";
        Assert.False(controller.Connect());
        Assert.Contains("[WaRCon] Invalid password", log);
        controller.ServerInfo.Password = "secret";
        Assert.True(controller.Connect());
        Assert.Equal(32, controller.Settings.MaxPlayers);
        Assert.Equal("Stand-in server", controller.Settings.ServerName);
        Assert.True(controller.Update());
        // Each session writes two files named from the base path and SessionId: a readable log
        // holding the connection line, and a raw log that records command words such as
        // vars.maxPlayers.
        Assert.Contains("Connected to", File.ReadAllText(ConfigStore.GetBasePath() + "-" + controller.SessionId + ".log"));
        Assert.Contains("vars.maxPlayers", File.ReadAllText(ConfigStore.GetBasePath() + "-" + controller.SessionId + "-raw.log"));
        server.Stop();
        Assert.True(Stand.Wait(delegate { return !controller.Update(); }));
        Assert.Contains("[WaRCon] Disconnected", log);
    }

    [Fact]
    public void ForcedSettingsReachTheServer()
    {
        // With ForceServerSettings on, Connect writes the local settings to the server; the hud
        // value arrives as the text of a bool, False.
        controller.ServerInfo.ForceServerSettings = true;
        controller.Settings.MaxPlayers = 20;
        controller.Settings.Hud = false;
        controller.Settings.ServerName = "mine";
        Assert.True(controller.Connect());
        Assert.Equal("20", server.Vars["maxPlayers"]);
        Assert.Equal("False", server.Vars["hud"]);
        // Read-only on the server, and read back at connect.
        Assert.Equal("Stand-in server", controller.Settings.ServerName);
    }

    [Fact]
    public void AnEditedVariableIsAppliedWhileConnected()
    {
        controller.Connect();
        controller.Settings.MaxPlayers = 40;
        Assert.Equal("40", server.Vars["maxPlayers"]);
        controller.Disconnect();
        controller.Settings.MaxPlayers = 50;
        Assert.Equal("40", server.Vars["maxPlayers"]);
    }

    [Fact]
    public void UpdateFillsThePlayersAndANoticeRefreshesThem()
    {
        controller.Connect();
        controller.Update();
        Assert.Equal(3, controller.Router.Players.Count);
        Assert.Equal(2, controller.Router.Players["Bravo"].Team);
        Assert.Equal("Stand-in server", controller.ScoreState.serverName);
        Assert.Contains("[WaRCon] New player: Charlie", log);
        controller.Router.Players["Bravo"].TargetTeam = 2;
        server.Players[1][2] = "1";
        server.SendEvent(StringLookup.Get(-294992845), "Bravo");
        Assert.True(Stand.Wait(delegate { controller.Update(); return controller.Router.Players["Bravo"].Team == 1; }));
        // The refresh updates Team but must leave TargetTeam as it was.
        Assert.Equal(2, controller.Router.Players["Bravo"].TargetTeam);
    }

    [Fact]
    public void APlayerWhoLeftIsNoLongerShownButKeepsHisTarget()
    {
        controller.Connect();
        controller.Update();
        controller.Router.Players["Charlie"].TargetTeam = 2;
        controller.Execute("!kick cha");
        server.SendEvent(StringLookup.Get(-294992845), "Charlie");
        // Present lists only the players still on the server, while Players keeps Charlie's entry
        // and his target.
        Assert.True(Stand.Wait(delegate { controller.Update(); return controller.Router.Present().Count == 2; }));
        Assert.False(controller.Router.Present().Exists(delegate(PlayerSource p) { return p.Name == "Charlie"; }));
        Assert.Equal(2, controller.Router.Players["Charlie"].TargetTeam);
    }

    [Fact]
    public void ConsoleSaysRunsCommandsAndSendsRaw()
    {
        controller.Connect();
        controller.Update();
        // Text without a leading ! is said to all players.
        controller.Execute("hello all");
        Assert.Equal(new string[] { "admin.say", "hello all", "all" }, Last());
        // The words after the player name become the kick reason.
        controller.Execute("!kick bra go away");
        Assert.Equal(new string[] { "admin.kickPlayer", "Bravo", "go away" }, Last());
        // The letter a occurs in all three names, so it is ambiguous; an ambiguous or unknown name
        // only writes a message to the log, and the unchanged Received count shows that nothing
        // was sent.
        int asked = server.Received.Count;
        controller.Execute("!kick a");
        Assert.StartsWith("Choose among a", log[log.Count - 1]);
        controller.Execute("!kick zed");
        Assert.StartsWith("Not found!", log[log.Count - 1]);
        Assert.Equal(asked, server.Received.Count);
        // The !! prefix sends the rest as a raw command and logs the server's answer words after
        // the command.
        controller.Execute("!!vars.maxPlayers");
        Assert.Equal("[Raw] vars.maxPlayers: OK 32", log[log.Count - 1]);
    }

    [Fact]
    public void PlayerMenuAndSpectatorList()
    {
        controller.Connect();
        // Menu entry 3 bans by name for 3600 seconds.
        controller.PlayerAction("Charlie", 3);
        Assert.Equal(new string[] { "banList.add", "name", "Charlie", "seconds", "3600" }, Last());
        controller.ServerInfo.Spectators = ConfigStore.Normalize("Ann Bob");
        controller.SendSpectators();
        Assert.Equal(new string[] { "Ann", "Bob" }, server.Spectators.ToArray());
        Assert.Equal("spectatorList.save", Last()[0]);
    }

    [Fact]
    public void InGameCommandsObeyOnlyTheAdminLists()
    {
        // Alpha may run commands from chat, but only Bravo, a super admin, may send raw !!
        // commands.
        controller.ServerInfo.Admins = ConfigStore.Normalize("Alpha");
        controller.ServerInfo.SuperAdmins = ConfigStore.Normalize("Bravo");
        controller.Connect();
        controller.Update();
        string chat = StringLookup.Get(-294992510);
        int asked = server.Received.Count;
        // Neither a command from a non-admin nor a raw command from a plain admin may send
        // anything.
        Event(chat, "Charlie", "!kill Alpha");
        Event(chat, "Alpha", "!!vars.hud false");
        Assert.Equal(asked, server.Received.Count);
        // Names in chat commands match regardless of case.
        Event(chat, "Alpha", "!kill charlie");
        Assert.Equal(new string[] { "admin.killPlayer", "Charlie" }, Last());
        Event(chat, "Bravo", "!!vars.hud false");
        Assert.Equal("false", server.Vars["hud"]);
    }

    [Fact]
    public void KillEventsCountIntoPlayersAndEquipment()
    {
        controller.Connect();
        controller.Update();
        // Each kill event carries the killer, the victim, the weapon and whether it was a
        // headshot.
        string kill = StringLookup.Get(-294992786);
        Event(kill, "Alpha", "Bravo", "M16", "true");
        Event(kill, "Alpha", "Charlie", "Knife", "false");
        // Clients counts the two kill events and keeps the last weapon used; only the M16 kill was
        // a headshot, so HeadShots is 1.
        Assert.Equal(2, controller.Clients["Alpha"].Kills);
        Assert.Equal("Knife", controller.Clients["Alpha"].Weapon);
        Assert.Equal(5, controller.Router.Players["Alpha"].Kills);
        Assert.Equal(1, controller.Router.Players["Alpha"].HeadShots);
        Assert.Equal(4, controller.Router.Players["Bravo"].Deaths);
        // A notice for Alpha resets his kill count in Clients once a later Update handles it.
        server.SendEvent(StringLookup.Get(-294992845), "Alpha");
        Assert.True(Stand.Wait(delegate { controller.Update(); return controller.Clients["Alpha"].Kills == 0; }));
        // This event removes Alpha's entry from Clients.
        Event(StringLookup.Get(-294992832), "Alpha", "1", "player.name", "1", "Alpha");
        Assert.False(controller.Clients.ContainsKey("Alpha"));
        // The level event's zero-based round 0 is logged as round 1 of 2, and MP_Siege is logged
        // as Siege.
        Event(StringLookup.Get(-294992410), "MP_Siege", "RushLarge0", "0", "2");
        Assert.Equal("[WaRCon] Level loaded: Siege (RushLarge0, round 1 of 2)", log[log.Count - 1]);
    }
}
