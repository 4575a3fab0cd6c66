using System;
using System.Drawing;

internal partial class ModeBase
{
    /// <summary>
    /// Announces the mode; with tickets forced, scales the ticket ratio so that the tickets the
    /// server reports now become the forced number.
    /// </summary>
    protected override void OnStart()
    {
        Announce(modeName + " started");
        if (useTickets && serverInfo.ForcedTickets > 0)
        {
            ServerConnection.ServerInfo info = eventHub.ReadServerInfo();
            if (info.teamScores != null && info.teamScores.Length > 0 && info.teamScores[0] > 0)
            {
                ratio = (double)serverInfo.ForcedTickets / info.teamScores[0];
                settings.GameModeCounter = (int)Math.Round(settings.GameModeCounter * ratio);
                Relay("Ticket ratio set to " + settings.GameModeCounter + "%", Color.Blue);
            }
        }
    }

    /// <summary>
    /// With a round time set, tells the time left every TimeMessageTime seconds and completes when
    /// it has run out.
    /// </summary>
    protected override void OnSecondTick(double seconds)
    {
        int roundTime = ConfigStore.Settings.RoundTime;
        int messageTime = ConfigStore.Settings.TimeMessageTime;
        if (roundTime <= 0) return;
        if (seconds >= roundTime)
        {
            Announce("Time is up");
            Complete();
        }
        else if (messageTime > 0 && seconds >= (counter + 1) * messageTime)
        {
            counter++;
            Announce((int)Math.Ceiling(roundTime - seconds) + " seconds left");
        }
    }

    protected override void OnRoundOver(int team, int[] teamScores, string name)
    {
        string[] scores = Array.ConvertAll<int, string>(teamScores, delegate(int s) { return s.ToString(); });
        Announce("Team " + team + " wins " + string.Join(" : ", scores) + ", best player " + name);
        Complete();
    }

    protected override void OnTimer(double seconds)
    {
    }

    protected override void OnLongTick(double seconds)
    {
    }

    protected override void OnPlayerEvent(string player, string action, string value)
    {
    }

    protected override void OnMessage(string message)
    {
    }
}
