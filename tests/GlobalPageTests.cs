using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MainLibrary;
using Xunit;

// Utility.Email and GlobalPage.Page_Error against Debian's aiosmtpd on 127.0.0.1:25; the page runs
// in examples/web under fastcgi-mono-server4 behind lighttpd, as the README starts them.
public class GlobalPageTests : IDisposable
{
    static readonly string Web = Path.Combine(TestDirs.Root, "examples/web");
    readonly List<Process> procs = new List<Process>();
    readonly string run = Path.Combine(Path.GetTempPath(), "globalpage-" + Guid.NewGuid().ToString("N"));
    string Log => Path.Combine(run, "c:/temp/global_page_error.txt");

    Process Start(string file, string args, string dir, StringBuilder output, params string[] env)
    {
        var psi = new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        foreach (var kv in env)
            psi.EnvironmentVariables[kv.Split('=')[0]] = kv.Split('=')[1];
        var p = Process.Start(psi);
        procs.Add(p);
        p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    StringBuilder StartSmtp()
    {
        var mails = new StringBuilder();
        Start("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:25", TestDirs.Root, mails);
        TestDirs.WaitFor(() => TestDirs.Listens(25));
        return mails;
    }

    static string WaitForMail(StringBuilder mails)
    {
        TestDirs.WaitFor(() => { lock (mails) return mails.ToString().Contains("END MESSAGE"); });
        lock (mails) return mails.ToString();
    }

    // The built assemblies go into examples/web/bin; the ASP.NET host's working folder is run.
    int StartSite()
    {
        Directory.CreateDirectory(Path.Combine(Web, "bin"));
        foreach (var f in Directory.GetFiles(Path.Combine(TestDirs.Root, "MainLibrary/bin/Debug/net48"), "*.dll"))
            File.Copy(f, Path.Combine(Web, "bin", Path.GetFileName(f)), true);
        Directory.CreateDirectory(Path.Combine(run, "c:/temp"));
        int web = TestDirs.FreePort(), fcgi = TestDirs.FreePort();
        Start("fastcgi-mono-server4", "/applications=/:" + Web + " /socket=tcp:127.0.0.1:" + fcgi, run, new StringBuilder());
        TestDirs.WaitFor(() => TestDirs.Listens(fcgi));
        Start("lighttpd", "-D -f lighttpd.conf", Web, new StringBuilder(), "WEB_PORT=" + web, "FCGI_PORT=" + fcgi);
        TestDirs.WaitFor(() => TestDirs.Listens(web));
        return web;
    }

    static string GetFailPage(int port)
    {
        var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/fail.aspx");
        req.AllowAutoRedirect = false;
        using (var r = (HttpWebResponse)req.GetResponse())
        {
            Assert.Equal(HttpStatusCode.Found, r.StatusCode);
            return r.Headers["Location"];
        }
    }

    public void Dispose()
    {
        foreach (var p in procs)
        {
            try { p.Kill(); p.WaitForExit(); } catch (InvalidOperationException) { }
        }
        if (Directory.Exists(run))
            Directory.Delete(run, true);
    }

    [Fact]
    public void EmailIsReceivedAsHtmlWithSubjectAndSender()
    {
        var mails = StartSmtp();
        Utility.Email("vault@example.com", "admin@example.com", "<b>disk full</b>", "Web App error: test", "127.0.0.1");
        string mail = WaitForMail(mails);
        Assert.Contains("From: vault@example.com", mail);
        Assert.Contains("To: admin@example.com", mail);
        Assert.Contains("Subject: Web App error: test", mail);
        Assert.Contains("Content-Type: text/html", mail);
        Assert.Contains("<b>disk full</b>", mail);
    }

    [Fact]
    public void PageErrorMailsTheSessionButNoSecretsLogsAndRedirects()
    {
        var mails = StartSmtp();
        int port = StartSite();
        Assert.Equal("/error.aspx", GetFailPage(port));
        string mail = WaitForMail(mails);
        Assert.Contains("Subject: Web App error: http://127.0.0.1:" + port + "/fail.aspx", mail);
        foreach (var s in new[] { "emailfrom = vault@example.com", "erroremail = admin@example.com", "mailserver = 127.0.0.1", "username = ann", "The vault page failed" })
            Assert.Contains(s, mail);
        foreach (var s in new[] { "connstr", "imppassword", "password", "secret" })
            Assert.DoesNotContain(s, mail);
        Assert.Contains("The vault page failed", File.ReadAllText(Log));
    }

    [Fact]
    public void PageErrorWithNoMailServerLogsTheFailureFromTheOuterCatch()
    {
        int port = StartSite();
        Assert.Equal("/error.aspx", GetFailPage(port));
        string log = File.ReadAllText(Log);
        Assert.Contains("Method Exception", log);
        Assert.Contains("Message could not be sent.", log);
        Assert.Contains("Connection refused", log);
        Assert.DoesNotContain("Session Data", log);
    }
}
