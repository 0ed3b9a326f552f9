using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SpeedTestDll;
using Xunit;

public class SpeedTestTests
{
    static readonly byte[] Data = Encoding.ASCII.GetBytes("round trip");

    static TcpClient Connect(int port) => new TcpClient("127.0.0.1", port) { ReceiveTimeout = 20000 };

    // Sends the bytes and reads the same number back, leaving the connection open.
    static byte[] Send(TcpClient c, byte[] data)
    {
        c.GetStream().Write(data, 0, data.Length);
        byte[] back = new byte[data.Length];
        for (int got = 0, n; got < back.Length; got += n)
            Assert.True((n = c.GetStream().Read(back, got, back.Length - got)) > 0, "connection closed early");
        return back;
    }

    // Closes our side and waits for the server to close its side; true if it sent nothing more.
    static bool Finish(TcpClient c)
    {
        c.Client.Shutdown(SocketShutdown.Send);
        bool nothingMore = c.GetStream().Read(new byte[1], 0, 1) == 0;
        c.Close();
        return nothingMore;
    }

    static bool Free(int port)
    {
        try { var l = new TcpListener(IPAddress.Any, port); l.Start(); l.Stop(); return true; }
        catch (SocketException) { return false; }
    }

    static string ReadUntil(Process p, string text)
    {
        var seen = new StringBuilder();
        while (true)
        {
            Task<string> line = p.StandardOutput.ReadLineAsync();
            Assert.True(line.Wait(20000) && line.Result != null, "no \"" + text + "\" in: " + seen);
            seen.AppendLine(line.Result);
            if (line.Result.Contains(text))
                return seen.ToString();
        }
    }

    static string Bin(string file) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);

    static string Log(string name, int port) => Path.Combine(Path.GetTempPath(), name + "." + port + ".log");

    [Fact]
    public void SpeedTestExeEchoesThenShowsTheServedConnectionAndQuits()
    {
        int port = TestDirs.FreePort();
        var p = Process.Start(new ProcessStartInfo("mono", Bin("SpeedTestExe.exe") + " " + port)
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        try
        {
            ReadUntil(p, "Type 'Q'");
            TcpClient c = Connect(port);
            Assert.Equal(Data, Send(c, Data));
            Assert.True(Finish(c));
            p.StandardInput.WriteLine("s");
            Assert.Contains("connections served: 1, open: 0, bytes: 10", ReadUntil(p, "served"));
            p.StandardInput.WriteLine("q");
            Assert.True(p.WaitForExit(20000));
            Assert.Contains(" 10 bytes ", File.ReadAllText(Log("NorvotecSpeedTest Service", port)));
        }
        finally
        {
            if (!p.HasExited)
                p.Kill();
            File.Delete(Log("NorvotecSpeedTest Service", port));
        }
    }

    [Fact]
    public void SpeedTestSvcServesUnderMonoServiceUntilTerm()
    {
        // OnStart fixes the port, so it must be free.
        Assert.True(Free(49986), "port 49986, which SpeedTestSvc always uses, is taken");
        string lockFile = Path.Combine(Path.GetTempPath(), "SpeedTestSvc." + Guid.NewGuid() + ".lock");
        var svc = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + lockFile + " " + Bin("SpeedTestSvc.exe"))
        { UseShellExecute = false });
        try
        {
            TestDirs.WaitFor(() => TestDirs.Listens(49986));
            TcpClient c = Connect(49986);
            Assert.Equal(Data, Send(c, Data));
            Assert.True(Finish(c));
            // mono-service runs OnStop on SIGTERM; the process itself lingers until the monitor
            // thread's 30 s sleep ends, so the closed port is what shows the stop.
            Process.Start("kill", "-TERM " + svc.Id).WaitForExit();
            TestDirs.WaitFor(() => !TestDirs.Listens(49986));
        }
        finally
        {
            if (!svc.HasExited)
                svc.Kill();
            File.Delete(lockFile);
            File.Delete(Log("SpeedTest Server", 49986));
        }
    }

    // A SpeedTest on a free port, stopped and its debug file gone afterwards.
    static void WithServer(Action<SpeedTest, int> test)
    {
        int port = TestDirs.FreePort();
        var st = new SpeedTest(port, "SpeedTestTests");
        st.Start();
        try
        {
            test(st, port);
        }
        finally
        {
            st.Stop();
            st.CloseDebugFile();
            File.Delete(Log("SpeedTestTests", port));
        }
    }

    [Fact]
    public void TwoClientsAtOnceAreBothEchoedAndLogged() => WithServer((st, port) =>
    {
        TcpClient a = Connect(port), b = Connect(port);
        byte[] other = Encoding.ASCII.GetBytes("second client");
        Send(a, Data);
        Assert.Equal(other, Send(b, other));
        Assert.Equal(Data, Send(a, Data));
        Assert.True(Finish(a) && Finish(b));
        st.CloseDebugFile();
        string[] lines = File.ReadAllLines(Log("SpeedTestTests", port));
        Assert.Equal(2, lines.Length);
        Assert.Contains(lines, l => l.StartsWith("127.0.0.1:") && l.Contains(" 20 bytes "));
        Assert.Contains(lines, l => l.Contains(" 13 bytes "));
    });

    [Fact]
    public void AClientThatResetsAtOnceLeavesTheServerServingTheNext() => WithServer((st, port) =>
    {
        var reset = new TcpClient { LingerState = new LingerOption(true, 0) };
        reset.Connect(IPAddress.Loopback, port);
        reset.Close();
        TcpClient next = Connect(port);
        Assert.Equal(Data, Send(next, Data));
        Assert.True(Finish(next));
        // The reset connection still counts: its line is written beside the next one's.
        st.CloseDebugFile();
        string[] lines = File.ReadAllLines(Log("SpeedTestTests", port));
        Assert.Equal(2, lines.Length);
        Assert.Contains(lines, l => l.Contains(" 0 bytes "));
    });

    [Fact]
    public void StopClosesThePortAndTheOpenConnections() => WithServer((st, port) =>
    {
        TcpClient c = Connect(port);
        Assert.Equal(Data, Send(c, Data));
        Assert.False(st.GetShuttingDown());
        st.Stop();
        Assert.True(st.GetShuttingDown());
        Assert.False(TestDirs.Listens(port));
        Assert.Equal(0, c.GetStream().Read(new byte[1], 0, 1));
    });
}
