/*
 * Logs a finished round's winner and best player in red, without announcing it in game.
 */
using System.Drawing;

internal sealed partial class TimedRoundMode
{
    protected override void OnRoundOver(int team, int[] teamScores, string name)
    {
        Relay("Round over: team " + team + " won, best player " + name, Color.Red);
    }
}
