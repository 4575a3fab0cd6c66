/*
 * Tests ServerConnection and WaRCon.ServerSettings against a GameServer that Stand.Start launches
 * on a loopback port, with a login made in the constructor and undone in Dispose. Each test sends
 * commands through the client, then checks both the parsed replies and the server's recorded state
 * in Received, Vars and Players. One test puts a socket relay between client and server to check
 * that a header split across reads is still parsed. The last test checks ByteCipher.Transform on
 * small arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Xunit;

public sealed class ProtocolTests : IDisposable
{
    private readonly GameServer server;
    private readonly string address;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own server and its own
    /// logged-in connection.
    /// </summary>
    private readonly ServerConnection conn = new ServerConnection();

    public ProtocolTests()
    {
        server = Stand.Start(out address);
        conn.Login(address, "secret", true);
    }

    public void Dispose()
    {
        // The client is disconnected before the server it talks to is stopped.
        conn.Disconnect();
        server.Stop();
    }

    [Fact]
    public void LoginRefusesAWrongPassword()
    {
        Assert.True(conn.IsConnected());
        // A separate connection is used, so the failed login leaves the shared conn untouched.
        ServerConnection other = new ServerConnection();
        ServerConnection.ClientException e = Assert.Throws<ServerConnection.ClientException>(() => other.Login(address, "wrong", false));
        // The exact text of the refusal is part of the contract checked here.
        Assert.Equal("[WaRCon] Invalid password", e.Message);
        Assert.False(other.IsConnected());
    }

    [Fact]
    public void LoginReadsAHeaderThatArrivesInTwoParts()
    {
        // A relay to the stand-in that passes each piece from the server on in two parts.
        TcpListener relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        // Accepts one client, opens a link to the real server, and relays both ways until either
        // side closes.
        Thread pass = new Thread(delegate()
        {
            try
            {
                Socket down = relay.AcceptSocket();
                down.NoDelay = true;
                Socket up = new TcpClient("127.0.0.1", int.Parse(address.Substring(address.IndexOf(':') + 1))).Client;
                // Client-to-server traffic uses head 0, so each piece goes whole after a 50 ms
                // pause.
                Thread back = new Thread(delegate() { Copy(down, up, 0); });
                back.IsBackground = true;
                back.Start();
                // Server-to-client pieces are cut after 6 bytes, so the login header reaches the
                // client in two reads.
                Copy(up, down, 6);
            }
            catch (Exception) { }
        });
        pass.IsBackground = true;
        pass.Start();
        ServerConnection split = new ServerConnection();
        // The relay listener was bound to port 0, so its actual port is read back from
        // LocalEndpoint.
        split.Login("127.0.0.1:" + ((IPEndPoint)relay.LocalEndpoint).Port, "secret", false);
        // A normal reply after the split login shows the stream stayed in step.
        Assert.Equal(new string[] { "OK", "32" }, split.SendCommand("vars.maxPlayers"));
        split.Disconnect();
        relay.Stop();
    }

    // Passes on what one socket receives; the first head bytes of each piece go a moment early.
    private static void Copy(Socket from, Socket to, int head)
    {
        byte[] buf = new byte[4096];
        int n;
        try
        {
            // Receive returns 0 once the peer closes, which ends the loop; a socket error also
            // ends it quietly through the catch.
            while ((n = from.Receive(buf)) > 0)
            {
                // Math.Min covers pieces shorter than head; for example n = 20 and head = 6 send 6
                // bytes, pause, then the other 14.
                int first = Math.Min(head, n);
                to.Send(buf, 0, first, SocketFlags.None);
                Thread.Sleep(50);
                to.Send(buf, first, n - first, SocketFlags.None);
            }
        }
        catch (Exception) { }
    }

    [Fact]
    public void CommandsAndBatchesGetTheirAnswers()
    {
        Assert.Equal(new string[] { "OK", "32" }, conn.SendCommand("vars.maxPlayers"));
        // A refused command comes back as a one-word reply with no "OK".
        Assert.Equal(new string[] { "UnknownCommand" }, conn.SendCommand("admin.shutDown"));
        string[][] batch = conn.SendBatch(new string[][] { new string[] { "vars.hud" }, new string[] { "vars.serverType" } });
        Assert.Equal("true", batch[0][1]);
        Assert.Equal("Unranked", batch[1][1]);
        // SendBatchFlags gives one bool per command, in order; here the first command is accepted
        // and the second is refused.
        bool[] flags = conn.SendBatchFlags(new string[][] { new string[] { "vars.hud", "false" }, new string[] { "vars.serverName", "x" } });
        Assert.Equal(new bool[] { true, false }, flags);
        // The accepted change is checked on the server side too.
        Assert.Equal("false", server.Vars["hud"]);
    }

    [Fact]
    public void SayingALongMessageSplitsIt()
    {
        Assert.True(conn.SendMessage("hello"));
        // 260 characters, which the client sends as three admin.say commands.
        string text = new string('a', 130) + new string('b', 130);
        Assert.True(conn.SendMessage(text));
        List<string[]> said = server.Received.FindAll(delegate(string[] w) { return w[0] == "admin.say"; });
        Assert.Equal(4, said.Count);
        // A short message is sent once, with "all" as the target.
        Assert.Equal(new string[] { "admin.say", "hello", "all" }, said[0]);
        Assert.Equal(text, said[1][1] + said[2][1] + said[3][1]);
        // The first part holds 120 characters, so the other two parts share the remaining 140.
        Assert.Equal(120, said[1][1].Length);
    }

    [Fact]
    public void ReadsServerInfoPlayersAndMaps()
    {
        ServerConnection.ServerInfo info = conn.ReadServerInfo();
        Assert.Equal("Stand-in server", info.serverName);
        Assert.Equal(3, info.currentPlayers);
        Assert.Equal(32, info.maxPlayers);
        Assert.Equal(new int[] { 300, 300 }, info.teamScores);
        Assert.Equal("none", info.owner_id);

        List<ServerConnection.ResultRow> rows = conn.GetRecords();
        Assert.Equal(3, rows.Count);
        Assert.Equal("Bravo", rows[1].playerName);
        Assert.Equal("EA_0002", rows[1].GUID);
        Assert.Equal(2, rows[1].teamID);
        Assert.Equal(3, rows[1].death);

        ServerConnection.FileEntry[] maps = conn.GetMapList();
        Assert.Equal(2, maps.Length);
        Assert.Equal("MP_Siege", maps[1].MapName);
        Assert.Equal("RushLarge0", maps[1].GameMode);
        Assert.Equal(1, maps[1].Rounds);
    }

    [Fact]
    public void MovesAPlayer()
    {
        Assert.True(conn.MovePlayer("Bravo", 1, 2, true));
        // The arguments go out in order, with the bool written in lowercase.
        Assert.Equal(new string[] { "admin.movePlayer", "Bravo", "1", "2", "true" }, server.Received[server.Received.Count - 1]);
        Assert.Equal("1", server.Players[1][2]);
        // Moving an unknown player reports false instead of throwing.
        Assert.False(conn.MovePlayer("Nobody", 1, 2, true));
    }

    [Fact]
    public void TryFetchReadsWithoutLogin()
    {
        List<ServerConnection.ResultRow> players;
        ServerConnection.ServerInfo info;
        // A fresh connection that never logged in can still fetch the server info.
        Assert.True(new ServerConnection().TryFetch(address, out players, out info));
        Assert.Equal("Stand-in server", info.serverName);
        // The player list is asked with a hidden word, which the server doesn't know.
        Assert.Null(players);
    }

    [Fact]
    public void DispatchesEventsAndLogsBrokenOnes()
    {
        List<string> chat = new List<string>();
        List<string> log = new List<string>();
        conn.SubscribeChannelMessage(delegate(string source, string text) { chat.Add(source + ":" + text); });
        conn.SubscribeCountChanged(delegate(string name, int count) { });
        conn.SubscribeLogWritten(delegate(DateTime t, string s) { log.Add(s); });
        // This event carries a non-numeric argument; the test expects it to be logged rather than
        // thrown.
        server.SendEvent(StringLookup.Get(-294992779), "Alpha", "notanumber");
        server.SendEvent(StringLookup.Get(-294992510), "Alpha", "hi");
        // Events reach the handlers only through DispatchEvents, so Stand.Wait calls it every 50
        // ms, up to 100 times.
        Assert.True(Stand.Wait(delegate { conn.DispatchEvents(); return chat.Count > 0; }));
        Assert.Equal("Alpha:hi", chat[0]);
        // An extra dispatch makes sure the broken event has been handled before the log is
        // checked.
        conn.DispatchEvents();
        Assert.Contains(log, delegate(string s) { return s.Contains("Unsupported event " + StringLookup.Get(-294992779)); });
    }

    [Fact]
    public void ServerSettingsReadApplySaveAndLoad()
    {
        WaRCon.ServerSettings settings = new WaRCon.ServerSettings();
        Assert.True(settings.ReadFromServer(conn, false));
        Assert.Equal(32, settings.MaxPlayers);
        Assert.Equal(0.5f, settings.TeamKillValueDecreasePerSecond);
        Assert.Equal(WaRCon.ServerSettings.UnlockModeEnum.common, settings.UnlockMode);

        settings.TeamKillKickForBan = 7;
        settings.RoundRestartPlayerCount = 3;
        settings.RoundStartPlayerCount = 6;
        // Applying one named setting also sends RoundStartPlayerCount, as both values appear on
        // the server.
        Assert.True(settings.ApplyToServer(conn, "RoundRestartPlayerCount"));
        Assert.Equal("3", server.Vars["roundRestartPlayerCount"]);
        Assert.Equal("6", server.Vars["roundStartPlayerCount"]);
        // Sending every setting leaves out the read-only ones, which the server refuses.
        Assert.True(settings.ApplyToServer(conn, string.Empty));
        Assert.Equal("7", server.Vars["teamKillKickForBan"]);

        StringWriter text = new StringWriter();
        XmlWriter writer = XmlWriter.Create(text);
        // Save writes inside an element that is already open, so a root element is added to make
        // the document well formed.
        writer.WriteStartElement("settingsdialog");
        settings.Save(writer);
        writer.WriteEndElement();
        writer.Close();
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(text.ToString());
        WaRCon.ServerSettings loaded = new WaRCon.ServerSettings();
        // Load reads from the same root element that wrapped the saved output.
        loaded.Load(doc.DocumentElement);
        Assert.Equal(7, loaded.TeamKillKickForBan);
        Assert.Equal("Runs on the stand-in", loaded.ServerDescription);
        Assert.Equal(0.5f, loaded.TeamKillValueDecreasePerSecond);
    }

    [Fact]
    public void ByteCipherRules()
    {
        byte[] key = { 1, 2, 3, 4 };
        byte[] data = { 10, 20, 30, 40 };
        byte[] same = ByteCipher.Transform(key, data);
        // Transform changes the given array in place and returns that same array.
        Assert.Same(data, same);
        Assert.NotEqual(new byte[] { 10, 20, 30, 40 }, data);
        // Only the first three key bytes count.
        Assert.Equal(data, ByteCipher.Transform(new byte[] { 1, 2, 3, 99 }, new byte[] { 10, 20, 30, 40 }));
        Assert.NotEqual(data, ByteCipher.Transform(new byte[] { 1, 2, 4 }, new byte[] { 10, 20, 30, 40 }));
        // A changed input byte changes its own output and, through the chain, the next one only.
        byte[] other = ByteCipher.Transform(key, new byte[] { 11, 20, 30, 40 });
        Assert.NotEqual(data[0], other[0]);
        Assert.NotEqual(data[1], other[1]);
        Assert.Equal(data[2], other[2]);
        Assert.Equal(data[3], other[3]);
    }
}
