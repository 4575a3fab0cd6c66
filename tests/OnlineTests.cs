using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;
using Xunit;

public sealed class OnlineTests
{
    // Runs the check as MainWindow does; returns what the user was told, or null.
    private static string Check(string url)
    {
        // Shown is static, so it is cleared first so that only this check's message is read.
        MessageBox.Shown.Clear();
        ConfigStore.Storage.CheckForUpdatesCmd(url);
        ConfigStore.Storage.RetrieveSettings();
        return MessageBox.Shown.Count > 0 ? MessageBox.Shown[0] : null;
    }

    private static string Told(string version)
    {
        OnlineService service = new OnlineService(version, "Get it now");
        try
        {
            return Check(service.Start(0));
        }
        finally
        {
            // Stopping in finally frees the listener even when the check throws.
            service.Stop();
        }
    }

    [Fact]
    public void ANewerVersionIsTold()
    {
        string told = Told("99.1");
        Assert.Contains("99.1", told);
        Assert.Contains("Get it now", told);
    }

    [Fact]
    public void TheSameOrAnOlderVersionIsNot()
    {
        Assert.Null(Told(Assembly.GetExecutingAssembly().GetName().Version.ToString()));
        Assert.Null(Told("0.9"));
    }

    [Fact]
    public void AnUnreachableServiceTellsNothing()
    {
        // Taking a free port and then closing it leaves an address where nothing is listening.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Assert.Null(Check("http://127.0.0.1:" + port + "/"));
    }
}
