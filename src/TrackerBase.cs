using System;
using System.Collections.Generic;
using System.Drawing;

internal abstract partial class TrackerBase
{
    // The round-over events come one by one; the round is over when all three have come.
    private int winningTeam = -1;

    public void Start(ColorCallback log)
    {
        colorCallback = log;
        startTime = DateTime.Now;
        active = true;
        state = State.Starting;
        OnStart();
    }

    /// <summary>
    /// OnTimer on every tick, OnSecondTick once a second and OnLongTick every five, each with the
    /// seconds since the start.
    /// </summary>
    public void Tick()
    {
        if (!active) return;
        double seconds = (DateTime.Now - startTime).TotalSeconds;
        OnTimer(seconds);
        if ((DateTime.Now - lastCheck).TotalSeconds >= 1d)
        {
            lastCheck = DateTime.Now;
            OnSecondTick(seconds);
            if ((DateTime.Now - lastEvent).TotalSeconds >= 5d)
            {
                lastEvent = DateTime.Now;
                OnLongTick(seconds);
            }
        }
    }

    public virtual void Detach()
    {
        active = false;
        eventHub.UnsubscribeChannelMessage(new ServerConnection.ChannelHandler(Relay));
        eventHub.UnsubscribeLevelLoaded(new ServerConnection.PositionHandler(Relay));
        eventHub.UnsubscribeCodeReceived(new ServerConnection.CodeHandler(Relay));
        eventHub.UnsubscribeListReceived(new ServerConnection.ListHandler(Relay));
        eventHub.UnsubscribeValuesReceived(new ServerConnection.ValuesHandler(Relay));
        eventHub.UnsubscribeCountChanged(new ServerConnection.CountHandler(Relay));
    }

    protected void Relay(string text, Color color)
    {
        if (colorCallback != null) colorCallback(text, color);
    }

    /// <summary>
    /// Tells the players, in big letters for a few seconds, and the log.
    /// </summary>
    protected void Announce(string text)
    {
        eventHub.SendNumber(text, 10);
        Relay(text, Color.Blue);
    }

    protected void Proceed()
    {
        state = pendingState;
    }

    protected void Complete()
    {
        Relay(GetType().Name + " complete", Color.Red);
        Detach();
    }

    private void Relay(string source, string text)
    {
        OnMessage(text);
    }

    private void Relay(string soldier, int team)
    {
        OnPlayerEvent(soldier, "spawn", team.ToString());
    }

    private void Relay(string level, string mode, int played, int total)
    {
        state = State.NewMapRunning;
    }

    private void Relay(int team)
    {
        winningTeam = team;
        RoundOver();
    }

    private void Relay(List<ServerConnection.ResultRow> players)
    {
        rows = players;
        RoundOver();
    }

    private void Relay(int[] values, int last)
    {
        scores = values;
        RoundOver();
    }

    /// <summary>
    /// With the winning team, the scores and the players all come, the best player by score is
    /// handed on with them.
    /// </summary>
    private void RoundOver()
    {
        if (winningTeam < 0 || rows == null || scores == null) return;
        string best = string.Empty;
        int top = int.MinValue;
        foreach (ServerConnection.ResultRow row in rows)
        {
            if (row.score > top)
            {
                top = row.score;
                best = row.playerName;
            }
        }
        int team = winningTeam;
        int[] teamScores = scores;
        winningTeam = -1;
        rows = null;
        scores = null;
        OnRoundOver(team, teamScores, best);
    }
}
