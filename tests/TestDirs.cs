using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// What several test classes share: new temporary folders, free loopback ports, the checkout and
// waiting for a condition.
static class TestDirs
{
    public static readonly string Root = FindRoot();

    public static string New()
    {
        string dir = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static bool Listens(int port)
    {
        try { new TcpClient("127.0.0.1", port).Close(); return true; }
        catch (SocketException) { return false; }
    }

    // Checks every 100 ms for up to 30 s, then asserts the condition.
    public static void WaitFor(Func<bool> done)
    {
        for (int i = 0; i < 300 && !done(); i++)
            Thread.Sleep(100);
        Assert.True(done());
    }

    private static string FindRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Security.sln")))
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return dir;
    }
}
