using System;
using System.Collections.Generic;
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

// A controller pointed at a fresh stand-in, its log lines kept; a test class derives from it.
public abstract class Session : IDisposable
{
    protected readonly GameServer server;
    protected readonly ServerController controller = new ServerController();
    protected readonly List<string> log = new List<string>();

    protected Session()
    {
        string address;
        server = Stand.Start(out address);
        controller.ServerInfo.Address = "127.0.0.1";
        controller.ServerInfo.Port = int.Parse(address.Substring(address.IndexOf(':') + 1));
        controller.ServerInfo.Password = "secret";
        controller.Settings = controller.ServerInfo.ServerSettings;
        controller.SetLogHandlers(delegate(string msg, System.Drawing.Color c) { log.Add(msg); }, null);
    }

    public void Dispose()
    {
        controller.Disconnect();
        server.Stop();
    }

    protected string[] Last()
    {
        return server.Received[server.Received.Count - 1];
    }

    // Sends an event and updates until the controller has logged something.
    protected void Event(params string[] words)
    {
        int before = log.Count;
        server.SendEvent(words);
        Assert.True(Stand.Wait(delegate { controller.Update(); return log.Count > before; }));
    }
}
