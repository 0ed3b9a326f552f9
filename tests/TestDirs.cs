using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

// What several test classes share: new temporary folders, free loopback ports and the checkout.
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

    private static string FindRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Security.sln")))
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return dir;
    }
}
