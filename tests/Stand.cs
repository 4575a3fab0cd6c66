using System;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the game-server stand-in from its sample state on a free loopback port.
internal static class Stand
{
    public static GameServer Start(out string address)
    {
        GameServer server = new GameServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.txt"));
        address = "127.0.0.1:" + server.Start(0);
        return server;
    }

    public static bool Wait(Func<bool> done)
    {
        for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(50);
        return done();
    }
}
