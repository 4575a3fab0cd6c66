using System;
using System.Threading;
using Xunit;

public sealed class ModeTests : Session
{
    /// <summary>
    /// The command word that every yell check below starts with, followed by the text, 10 and all.
    /// </summary>
    private static readonly string Yell = StringLookup.Get(-294990925);

    public ModeTests()
    {
        // ConfigStore.Settings is static, so a fresh object keeps timings changed by one test out
        // of the next.
        ConfigStore.Settings = new ProgramSettings();
        controller.Connect();
        controller.Update();
    }

    private bool Asked(params string[] words)
    {
        lock (server)
            return server.Received.Exists(delegate(string[] w) { return string.Join(" ", w) == string.Join(" ", words); });
    }

    private void UpdateFor(double seconds)
    {
        for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            controller.Update();
    }

    [Fact]
    public void EachModeStartsFromItsCommandAndStops()
    {
        controller.Execute("!scoremode");
        Assert.True(Asked(Yell, "RushLarge0 started", "10", "all"));
        controller.Execute("!ticketmode");
        Assert.True(Asked(Yell, StringLookup.Get(-294987401) + " started", "10", "all"));
        controller.Execute("!ConquestMode");
        Assert.True(Asked(Yell, StringLookup.Get(-294990544) + " started", "10", "all"));
        controller.Execute("!roundlimitmode");
        Assert.True(Asked(Yell, StringLookup.Get(-294990551) + " started", "10", "all"));
        controller.Execute("!stopmode");
        Assert.Equal("[WaRCon] Mode stopped", log[log.Count - 1]);
    }

    [Fact]
    public void ForcedTicketsSetTheTicketRatio()
    {
        // With ForcedTickets at 150, the ticket mode sets gameModeCounter to 100 and the score
        // mode sets it to 50, both on the server and in the local settings.
        controller.ServerInfo.ForcedTickets = 150;
        controller.Execute("!ticketmode");
        Assert.Equal("100", server.Vars["gameModeCounter"]);
        controller.Execute("!scoremode");
        Assert.Equal(50, controller.Settings.GameModeCounter);
        Assert.Equal("50", server.Vars["gameModeCounter"]);
    }

    [Fact]
    public void TellsTheTimeLeftAndCompletes()
    {
        // With a 3-second round and a time message setting of 1, four seconds of updates cover the
        // warning, the end and completion.
        ConfigStore.Settings.RoundTime = 3;
        ConfigStore.Settings.TimeMessageTime = 1;
        controller.Execute("!scoremode");
        UpdateFor(4);
        Assert.True(Asked(Yell, "2 seconds left", "10", "all"));
        Assert.True(Asked(Yell, "Time is up", "10", "all"));
        Assert.Contains("ScoreMode complete", log);
        // Once a mode has completed, further updates must send nothing.
        int asked = server.Received.Count;
        UpdateFor(1.5);
        Assert.Equal(asked, server.Received.Count);
    }

    [Fact]
    public void AnnouncesTheRoundOver()
    {
        controller.Execute("!conquestmode");
        server.SendEvent(StringLookup.Get(-294992582), "2", "player.name", "player.score", "2", "Alpha", "10", "Bravo", "40");
        server.SendEvent(StringLookup.Get(-294992550), "2", "120", "80", "300");
        Event(StringLookup.Get(-294992611), "2");
        Assert.True(Asked(Yell, "Team 2 wins 120 : 80, best player Bravo", "10", "all"));
        Assert.Contains("ConquestMode complete", log);
    }

    [Fact]
    public void RoundLimitCountsARoundFromAScoreJump()
    {
        controller.Execute("!roundlimitmode");
        UpdateFor(5.5);
        // Info[5] is the tenth word of the serverInfo answer; a rise to 302 must not count as a
        // round, but a rise to 320 must, each checked after some seconds of updates.
        server.Info[5] = "302";
        UpdateFor(5);
        Assert.False(Asked("admin.say", StringLookup.Get(-294990508) + "1", "all"));
        server.Info[5] = "320";
        UpdateFor(5);
        Assert.True(Asked("admin.say", StringLookup.Get(-294990508) + "1", "all"));
    }

    [Fact]
    public void QuickLiveLocksTheTeamsAndMovesPlayersBack()
    {
        // With no start delay, the start steps run within the next few seconds of updates.
        ConfigStore.Settings.MatchStartDelayTime = 0;
        controller.Execute("!quicklive");
        // Quick live sets each player's target to his current team, which for Bravo is 2.
        Assert.Equal(2, controller.Router.Players["Bravo"].TargetTeam);
        UpdateFor(0.5);
        Assert.True(Asked("admin.say", StringLookup.Get(-294990767) + StringLookup.Get(-294990333) + StringLookup.Get(-294990770), "all"));
        UpdateFor(3.5);
        Assert.True(Asked(StringLookup.Get(-294990944)));

        server.Players[1][2] = "1";
        string notice = StringLookup.Get(-294992845);
        server.SendEvent(notice, "Charlie");
        Assert.True(Stand.Wait(delegate { controller.Update(); return controller.Router.Players["Bravo"].Team == 1; }));
        Assert.False(Asked("admin.movePlayer", "Charlie", "2", "2", "true"));
        server.SendEvent(notice, "Bravo");
        Assert.True(Stand.Wait(delegate { controller.Update(); return server.Players[1][2] == "2"; }));
        Assert.True(Asked("admin.movePlayer", "Bravo", "2", "1", "true"));

        // After the mode stops, a team change is no longer undone.
        controller.Execute("!stopmode");
        server.Players[1][2] = "1";
        server.SendEvent(notice, "Bravo");
        UpdateFor(0.5);
        Assert.Equal("1", server.Players[1][2]);
    }
}
