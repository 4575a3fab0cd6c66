// Starts the game-server stand-in: GameServer.exe <state file> [port, 48888 by default].
// Each line typed on its input is sent to the logged-in clients as an event, its words separated
// by ";" as in the state file.
using System;
using System.Threading;

public static class Program
{
    public static void Main(string[] args)
    {
        GameServer server = new GameServer(args[0]);
        int port = server.Start(args.Length > 1 ? int.Parse(args[1]) : 48888);
        Console.WriteLine("game-server stand-in on 127.0.0.1:" + port);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length > 0) server.SendEvent(line.Trim().Split(';'));
        }
        Thread.Sleep(Timeout.Infinite);
    }
}
