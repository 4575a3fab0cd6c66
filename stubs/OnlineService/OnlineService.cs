// Stand-in for the online service, which can't be had here: a small HTTP server on 127.0.0.1 that
// answers every request with the version and the message it was started with, the version on
// the first line. Start it with: OnlineService.exe <port> <version> <message...>
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public sealed class OnlineService
{
    private readonly HttpListener listener = new HttpListener();
    private readonly string answer;

    public OnlineService(string version, string message)
    {
        answer = version + "\n" + message;
    }

    /// <summary>
    /// Port 0 takes a free one. Returns the service's URL.
    /// </summary>
    public string Start(int port)
    {
        if (port == 0)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        string url = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(url);
        listener.Start();
        Thread t = new Thread(Serve);
        t.IsBackground = true;
        t.Start();
        return url;
    }

    public void Stop()
    {
        listener.Close();
    }

    private void Serve()
    {
        try
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Console.WriteLine("asked: " + context.Request.Url);
                byte[] data = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "text/plain";
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }
        catch (Exception) { }
    }

    public static void Main(string[] args)
    {
        OnlineService service = new OnlineService(args[1], string.Join(" ", args, 2, args.Length - 2));
        Console.WriteLine("online-service stand-in at " + service.Start(int.Parse(args[0])));
        Thread.Sleep(Timeout.Infinite);
    }
}
