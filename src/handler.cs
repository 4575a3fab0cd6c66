/*
 * Defines match-tracking modes that react to events from a server connection. TrackerBase keeps
 * the connection, router, server info and settings, and subscribes its Relay overloads to the
 * connection's events. It starts in State.None and leaves start, player, timer, round-end and
 * message handling to subclasses. ModeBase and its subclasses set a mode name and whether tickets
 * are used. TimedRoundMode also moves players to their target team and squad on notices, and
 * RoundLimitMode counts rounds from jumps in the first team score and announces each one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

internal abstract partial class TrackerBase : IEventRouter
{
    protected ServerConnection eventHub;
    protected AppSettings serverInfo;
    protected WaRCon.ServerSettings settings;
    protected EventRouter router;
    private ColorCallback colorCallback;
    private ColorCallback channelCallback;

    protected enum State
    {
        None,
        Starting,
        OnRun,
        SwitchingMap,
        WaitingForRestartCompleted,
        NewMapRunning,
        LastRound,
    }

    protected State state;
    protected State pendingState;
    protected double ratio;
    protected int tickCount;
    private SettingsBuffer buffer;
    protected int counter;
    protected bool active;
    protected DateTime lastCheck;
    private int[] scores;
    private List<ServerConnection.ResultRow> rows;

    protected abstract void OnStart();
    protected abstract void OnPlayerEvent(string player, string action, string value);
    protected abstract void OnTimer(double seconds);
    protected abstract void OnSecondTick(double seconds);
    protected abstract void OnLongTick(double seconds);
    protected abstract void OnRoundOver(int team, int[] teamScores, string name);
    protected abstract void OnMessage(string message);

    protected DateTime startTime = DateTime.Now;
    protected string serverPrefix = string.Empty;
    protected string targetName = string.Empty;
    protected string targetAddress = string.Empty;
    protected string message = string.Empty;
    protected string reason = string.Empty;
    protected DateTime lastEvent = DateTime.MinValue;
    protected string detail = string.Empty;
    private int selectedIndex = -1;

    /// <summary>
    /// Each tracker shares ConfigStore.Storage rather than owning a buffer, and subscribes a Relay
    /// overload, chosen by delegate type, to six connection events.
    /// </summary>
    protected TrackerBase(ServerConnection hub, EventRouter router, AppSettings info, WaRCon.ServerSettings settings)
    {

        eventHub = hub;
        this.router = router;
        serverInfo = info;
        this.settings = settings;
        buffer = ConfigStore.Storage;
        eventHub.SubscribeChannelMessage(new ServerConnection.ChannelHandler(Relay));
        eventHub.SubscribeLevelLoaded(new ServerConnection.PositionHandler(Relay));
        eventHub.SubscribeCodeReceived(new ServerConnection.CodeHandler(Relay));
        eventHub.SubscribeListReceived(new ServerConnection.ListHandler(Relay));
        eventHub.SubscribeValuesReceived(new ServerConnection.ValuesHandler(Relay));
        eventHub.SubscribeCountChanged(new ServerConnection.CountHandler(Relay));
        state = State.None;

    }
}

internal partial class ModeBase : TrackerBase
{
    /// <summary>
    /// Subclass constructors run after this initializer and after the TrackerBase constructor has
    /// subscribed, so the name they assign replaces this one.
    /// </summary>
    protected string modeName = "RushLarge0";
    /// <summary>
    /// TicketMode sets this to false, and ConquestMode, deriving from it, keeps false.
    /// </summary>
    protected bool useTickets = true;
    private DateTime lastMapChange = DateTime.MinValue;
    private int delaymsec = 500;


    public ModeBase(ServerConnection hub, EventRouter router, AppSettings info, WaRCon.ServerSettings settings)
        : base(hub, router, info, settings) { }

}

internal sealed class ScoreMode : ModeBase
{
    public ScoreMode(ServerConnection hub, EventRouter router, AppSettings info, WaRCon.ServerSettings settings)
        : base(hub, router, info, settings)
    {
        // Assigns the same value as the ModeBase default.
        modeName = "RushLarge0";
    }
}


internal class TicketMode : ModeBase
{
    public TicketMode(ServerConnection hub, EventRouter router, AppSettings info, WaRCon.ServerSettings settings)
        : base(hub, router, info, settings)
    {
        useTickets = false;
        modeName = StringLookup.Get(-294987401);
    }
}

internal sealed class ConquestMode : TicketMode
{
    public ConquestMode(ServerConnection hub, EventRouter router, AppSettings info, WaRCon.ServerSettings settings)
        : base(hub, router, info, settings)
    {
        modeName = StringLookup.Get(-294990544);
    }
}

internal sealed partial class TimedRoundMode : TrackerBase
{
    protected string serverLabel = StringLookup.Get(-294990333);

    public TimedRoundMode(ServerConnection hub, EventRouter router, AppSettings info, WaRCon.ServerSettings settings)
        : base(hub, router, info, settings)
    {
        // The string of each notice is looked up as a player name by MovePlayer.
        eventHub.SubscribeNoticeReceived(new ServerConnection.NoticeHandler(MovePlayer));
    }

    public override void Detach()
    {
        base.Detach();
        // A new delegate for the same instance and method compares equal to the subscribed one.
        eventHub.UnsubscribeNoticeReceived(new ServerConnection.NoticeHandler(MovePlayer));
    }

    private void MovePlayer(string name)
    {
        PlayerSource player = router.FindPlayer(name);
        // Only players with a target team above 0 are moved, and only when team or squad differs.
        // A player in team 1 squad 2 with target 1 and 3 is moved; target team 0 leaves the player
        // alone.
        if (player.TargetTeam > 0)
        {
            if (player.Team != player.TargetTeam || player.Squad != player.TargetSquad)
            {
                eventHub.MovePlayer(player.Name, player.TargetTeam, player.TargetSquad, true);
            }
        }
    }

    protected override void OnStart()
    {
    }

    protected override void OnPlayerEvent(string player, string action, string value)
    {
    }

    protected override void OnMessage(string message)
    {
        Proceed();
    }

    protected override void OnTimer(double seconds)
    {
        // The first call only announces and raises tickCount to 1; later calls refresh and set
        // OnRun once seconds exceed 3.
        if (tickCount == 0)
        {
            tickCount++;
            eventHub.SendMessage(StringLookup.Get(-294990767) + serverLabel + StringLookup.Get(-294990770));
            Relay(StringLookup.Get(-294988863), Color.Red);
            Relay(serverLabel + StringLookup.Get(-294990728) + serverPrefix, Color.Red);
            return;
        }

        if (seconds > 3d)
        {
            eventHub.Refresh();
            state = State.OnRun;
        }
    }

    protected override void OnSecondTick(double seconds)
    {
        // Proceed runs on each tick after more than 5 seconds, and OnMessage calls it on every
        // message.
        if (seconds > 5d)
        {
            Proceed();
        }
    }

    protected override void OnLongTick(double seconds)
    {
    }
}

internal sealed class RoundLimitMode : ModeBase
{
    private int lastScore;
    private int roundNumber;
    private double checkOffset;

    public RoundLimitMode(ServerConnection hub, EventRouter router, AppSettings info, WaRCon.ServerSettings settings)
        : base(hub, router, info, settings)
    {
        modeName = StringLookup.Get(-294990551);
    }

    protected override void OnStart()
    {
        base.OnStart();
        roundNumber = 0;
        // Starting at 10000 means the first reading cannot count as a new round unless it exceeds
        // 10004; it just sets the baseline.
        lastScore = 10000;
    }

    protected override void OnLongTick(double seconds)
    {
        base.OnLongTick(seconds);
        // checkOffset is 0 unless assigned, so readings start once seconds pass 5.
        if (seconds > checkOffset + 5d)
        {
            ServerConnection.ServerInfo info = eventHub.ReadServerInfo();
            // With no scores, lastScore is kept for the next reading.
            if (info.teamScores.Length > 0)
            {
                // A rise of more than 4 counts as a new round: 50 to 56 increments roundNumber, 50
                // to 54 does not. Any value, including a drop, becomes the new baseline.
                if (info.teamScores[0] > lastScore + 4)
                {
                    roundNumber++;
                    eventHub.SendMessage(StringLookup.Get(-294990508) + roundNumber);
                    Announce(StringLookup.Get(-294990508) + roundNumber);
                }

                lastScore = info.teamScores[0];
            }
        }
    }

    protected override void OnRoundOver(int team, int[] teamScores, string name)
    {
        Relay(StringLookup.Get(-294990475), Color.Red);
        // Team 1 gets the score message; otherwise the announced round is roundNumber + 1, for
        // example 3 after two counted rounds. Complete runs in both cases.
        if (team == 1)
        {
            Announce(StringLookup.Get(-294990192) + teamScores[0] + StringLookup.Get(-294990157) + name);
        }
        else
        {
            Announce(StringLookup.Get(-294990168) + (roundNumber + 1) + StringLookup.Get(-294990129) + teamScores[0] + StringLookup.Get(-294990088) + name);
        }

        Complete();
    }
}
