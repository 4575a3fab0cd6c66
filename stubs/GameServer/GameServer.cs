// Stand-in for the game server, which can't be had here: it speaks the RCON packet format as
// ServerConnection writes and reads it and answers from its own small state (players, server
// variables, map list, bans, spectators), read at start from a text file. No game is played: the
// state changes only through the commands it is sent and the calls a test makes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public sealed class GameServer
{
    public static readonly string[] PlayerFields = { "player.name", "player.guid", "player.teamId", "player.squadId", "player.kills", "player.deaths", "player.score", "player.rank" };

    // Every command the server was asked, in order.
    public readonly List<string[]> Received = new List<string[]>();
    public readonly Dictionary<string, string> Vars = new Dictionary<string, string>();
    public readonly List<string> ReadOnlyVars = new List<string>();
    // One array a player, in the order of PlayerFields.
    public readonly List<string[]> Players = new List<string[]>();
    // Name, game mode and rounds of each map in the rotation.
    public readonly List<string[]> Maps = new List<string[]>();
    public readonly List<string> Bans = new List<string>();
    public readonly List<string> Spectators = new List<string>();
    // The serverInfo answer after the server name, the player count and the maximum players.
    public string[] Info = new string[0];
    public string Password = string.Empty;

    private readonly List<Client> clients = new List<Client>();
    private TcpListener listener;
    private uint eventId;

    private sealed class Client
    {
        public TcpClient Tcp;
        public string Salt;
        public bool LoggedIn;
        public bool Events;
    }

    public GameServer(string stateFile)
    {
        foreach (string line in File.ReadAllLines(stateFile))
        {
            if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
            string[] w = line.Split(';');
            string[] rest = new string[w.Length - 1];
            Array.Copy(w, 1, rest, 0, rest.Length);
            if (w[0] == "password") Password = w[1];
            else if (w[0] == "info") Info = rest;
            else if (w[0] == "player") Players.Add(rest);
            else if (w[0] == "map") Maps.Add(rest);
            else if (w[0] == "ban") Bans.Add(string.Join(" ", rest));
            else if (w[0] == "spectator") Spectators.Add(w[1]);
            else if (w[0] == "var")
            {
                string name = w[1].TrimStart('!');
                if (w[1].StartsWith("!")) ReadOnlyVars.Add(name);
                Vars[name] = w[2];
            }
        }
    }

    /// <summary>
    /// Listens on the loopback address; port 0 takes a free one. Returns the port.
    /// </summary>
    public int Start(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Thread t = new Thread(Accept);
        t.IsBackground = true;
        t.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Stop()
    {
        listener.Stop();
        lock (clients)
        {
            foreach (Client c in clients) c.Tcp.Close();
        }
    }

    /// <summary>
    /// Sends an event to every logged-in client that enabled events.
    /// </summary>
    public void SendEvent(params string[] words)
    {
        Print("event", words);
        lock (clients)
        {
            foreach (Client c in clients)
            {
                if (c.LoggedIn && c.Events) Write(c, eventId++ & 0x3FFFFFFF, words);
            }
        }
    }

    private void Accept()
    {
        try
        {
            while (true)
            {
                Client c = new Client();
                c.Tcp = listener.AcceptTcpClient();
                lock (clients) clients.Add(c);
                Thread t = new Thread(Serve);
                t.IsBackground = true;
                t.Start(c);
            }
        }
        catch (Exception) { }
    }

    private void Serve(object o)
    {
        Client c = (Client)o;
        try
        {
            Stream s = c.Tcp.GetStream();
            byte[] header;
            while ((header = Read(s, 12)) != null)
            {
                uint id = BitConverter.ToUInt32(header, 0);
                byte[] body = Read(s, (int)BitConverter.ToUInt32(header, 4) - 12);
                string[] words = new string[BitConverter.ToUInt32(header, 8)];
                for (int i = 0, pos = 0; i < words.Length; i++)
                {
                    int len = BitConverter.ToInt32(body, pos);
                    words[i] = Encoding.ASCII.GetString(body, pos + 4, len);
                    pos += len + 5;
                }
                // A packet with the response bit is the client's acknowledgement of an event.
                if ((id & 0x40000000) != 0) continue;
                string[] answer;
                lock (this)
                {
                    Received.Add(words);
                    Print("asked", words);
                    answer = Answer(c, words);
                }
                Write(c, id | 0x40000000, answer);
            }
        }
        catch (Exception) { }
        lock (clients) clients.Remove(c);
        c.Tcp.Close();
    }

    private static byte[] Read(Stream s, int count)
    {
        byte[] buf = new byte[count];
        for (int got = 0, n; got < count; got += n)
        {
            n = s.Read(buf, got, count - got);
            if (n <= 0) return null;
        }
        return buf;
    }

    private void Write(Client c, uint id, string[] words)
    {
        MemoryStream body = new MemoryStream();
        foreach (string word in words)
        {
            byte[] b = Encoding.ASCII.GetBytes(word);
            body.Write(BitConverter.GetBytes(b.Length), 0, 4);
            body.Write(b, 0, b.Length);
            body.WriteByte(0);
        }
        MemoryStream packet = new MemoryStream();
        packet.Write(BitConverter.GetBytes(id), 0, 4);
        packet.Write(BitConverter.GetBytes((uint)body.Length + 12), 0, 4);
        packet.Write(BitConverter.GetBytes(words.Length), 0, 4);
        body.WriteTo(packet);
        lock (c)
        {
            byte[] data = packet.ToArray();
            c.Tcp.GetStream().Write(data, 0, data.Length);
        }
    }

    private static void Print(string what, string[] words)
    {
        Console.WriteLine(what + ": " + string.Join(" ", words));
    }

    private string[] Answer(Client c, string[] w)
    {
        string cmd = w[0];
        if (cmd == "login.hashed" && w.Length == 1)
        {
            byte[] salt = new byte[16];
            new Random().NextBytes(salt);
            c.Salt = BitConverter.ToString(salt).Replace("-", string.Empty);
            return new string[] { "OK", c.Salt };
        }
        if (cmd == "login.hashed")
        {
            c.LoggedIn = c.Salt != null && w[1] == Hash(c.Salt, Password);
            return new string[] { c.LoggedIn ? "OK" : "InvalidPasswordHash" };
        }
        if (cmd == "serverInfo")
        {
            List<string> info = new List<string>(new string[] { "OK", Vars["serverName"], Players.Count.ToString(), Vars["maxPlayers"] });
            info.AddRange(Info);
            return info.ToArray();
        }
        bool known = cmd == "admin.eventsEnabled" || cmd == "admin.listPlayers" || cmd == "admin.say" || cmd == "mapList.list"
            || cmd == "admin.movePlayer" || cmd == "admin.killPlayer" || cmd == "admin.kickPlayer" || cmd == "banList.add"
            || cmd.StartsWith("spectatorList.") || (cmd.StartsWith("vars.") && Vars.ContainsKey(cmd.Substring(5)));
        if (!known) return new string[] { "UnknownCommand" };
        if (!c.LoggedIn) return new string[] { "LogInRequired" };

        if (cmd == "admin.eventsEnabled")
        {
            c.Events = bool.Parse(w[1]);
            return new string[] { "OK" };
        }
        if (cmd == "admin.listPlayers")
        {
            List<string> r = new List<string>();
            r.Add("OK");
            r.Add(PlayerFields.Length.ToString());
            r.AddRange(PlayerFields);
            r.Add(Players.Count.ToString());
            foreach (string[] p in Players) r.AddRange(p);
            return r.ToArray();
        }
        if (cmd == "admin.say")
        {
            // The game refuses a chat line longer than 128 characters.
            return new string[] { w[1].Length > 128 ? "TooLongMessage" : "OK" };
        }
        if (cmd == "mapList.list")
        {
            List<string> r = new List<string>(new string[] { "OK", Maps.Count.ToString(), "3" });
            foreach (string[] m in Maps) r.AddRange(m);
            return r.ToArray();
        }
        if (cmd.StartsWith("vars."))
        {
            string name = cmd.Substring(5);
            if (w.Length == 1) return new string[] { "OK", Vars[name] };
            if (ReadOnlyVars.Contains(name)) return new string[] { "CommandIsReadOnly" };
            Vars[name] = w[1];
            Print("changed", w);
            return new string[] { "OK" };
        }
        if (cmd == "banList.add")
        {
            Bans.Add(string.Join(" ", w, 1, w.Length - 1));
            Print("changed", w);
            return new string[] { "OK" };
        }
        if (cmd == "spectatorList.clear") Spectators.Clear();
        if (cmd == "spectatorList.add") Spectators.Add(w[1]);
        if (cmd.StartsWith("spectatorList."))
        {
            Print("changed", w);
            return new string[] { "OK" };
        }
        string[] player = Players.Find(delegate(string[] p) { return p[0] == w[1]; });
        if (player == null) return new string[] { "InvalidPlayerName" };
        if (cmd == "admin.movePlayer")
        {
            player[2] = w[2];
            player[3] = w[3];
        }
        else if (cmd == "admin.kickPlayer") Players.Remove(player);
        Print("changed", w);
        return new string[] { "OK" };
    }

    /// <summary>
    /// The salt's bytes followed by the password's, hashed with MD5, as upper-case hex.
    /// </summary>
    private static string Hash(string salt, string password)
    {
        MemoryStream data = new MemoryStream();
        for (int i = 0; i + 1 < salt.Length; i += 2) data.WriteByte(Convert.ToByte(salt.Substring(i, 2), 16));
        byte[] p = Encoding.Default.GetBytes(password);
        data.Write(p, 0, p.Length);
        return BitConverter.ToString(MD5.Create().ComputeHash(data.ToArray())).Replace("-", string.Empty);
    }
}
