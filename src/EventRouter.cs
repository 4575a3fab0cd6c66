using System;
using System.Collections.Generic;

/// <summary>
/// A player as the router keeps it: the last list's values, the counts of the kill events and the
/// team and squad the player is locked to (0 for none).
/// </summary>
public sealed class PlayerSource
{
    public string Name = string.Empty;
    public string Guid = string.Empty;
    public int Team;
    public int Squad;
    public int Kills;
    public int Deaths;
    public int HeadShots;
    public int TargetTeam;
    public int TargetSquad;
}

/// <summary>
/// Writes a line to the controller's log in a colour.
/// </summary>
internal delegate void ColorCallback(string text, System.Drawing.Color color);

/// <summary>
/// A match mode as the controller drives it.
/// </summary>
internal interface IEventRouter
{
    void Start(ColorCallback log);
    void Tick();
    void Detach();
}

/// <summary>
/// Keeps every player seen and routes the hub's player notices: a known player's notice goes to
/// the registered handlers, a new name is added and goes to the default handler.
/// </summary>
public sealed class EventRouter
{
    public Dictionary<string, PlayerSource> Players = new Dictionary<string, PlayerSource>();
    private HashSet<string> present = new HashSet<string>();
    private ServerConnection.NoticeHandler handlers;
    private ServerConnection.NoticeHandler defaultHandler;

    public void Register(ServerConnection hub)
    {
        hub.SubscribeNoticeReceived(new ServerConnection.NoticeHandler(Route));
    }

    public void Register(ServerConnection.NoticeHandler handler)
    {
        handlers += handler;
    }

    public void RegisterDefault(ServerConnection.NoticeHandler handler)
    {
        defaultHandler = handler;
    }

    /// <summary>
    /// Never null: an unknown name gets a new entry.
    /// </summary>
    public PlayerSource FindPlayer(string name)
    {
        PlayerSource player;
        if (!Players.TryGetValue(name, out player))
        {
            player = new PlayerSource();
            player.Name = name;
            Players[name] = player;
            present.Add(name);
        }
        return player;
    }

    /// <summary>
    /// Takes a player list: new names are routed, each player's values are updated and the
    /// targets stay.
    /// </summary>
    public void Update(List<ServerConnection.ResultRow> rows)
    {
        present.Clear();
        foreach (ServerConnection.ResultRow row in rows)
        {
            present.Add(row.playerName);
            if (!Players.ContainsKey(row.playerName))
                Route(row.playerName);
            PlayerSource player = FindPlayer(row.playerName);
            player.Guid = row.GUID;
            player.Team = row.teamID;
            player.Squad = row.squadID;
            player.Kills = row.kill;
            player.Deaths = row.death;
        }
    }

    /// <summary>
    /// The players of the last list, and the new names that came in since.
    /// </summary>
    public List<PlayerSource> Present()
    {
        List<PlayerSource> list = new List<PlayerSource>();
        foreach (PlayerSource player in Players.Values)
            if (present.Contains(player.Name)) list.Add(player);
        return list;
    }

    private void Route(string name)
    {
        if (Players.ContainsKey(name))
        {
            if (handlers != null) handlers(name);
            return;
        }
        FindPlayer(name);
        if (defaultHandler != null) defaultHandler(name);
    }
}
