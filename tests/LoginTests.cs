using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MainLibrary;
using Xunit;

public class LoginTests
{

    // The vault process is named after the user: a name no other run's vault has.
    private static string NewUser() => "lg" + Guid.NewGuid().ToString("N").Substring(0, 10);

    /// <summary>stubs/layout.sh for the stand-in's port, in the working folder (c:/temp).</summary>
    private static string Layout(string dir, int port)
    {
        Process p = Process.Start(new ProcessStartInfo("bash", "\"" + TestDirs.Root + "/stubs/layout.sh\" \"" + dir + "\" " + port) { UseShellExecute = false });
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return Path.Combine(dir, "connstr.ocx");
    }

    private static Hashtable Settings(string ocx)
    {
        Hashtable hash = new Hashtable();
        Assert.Equal(1, Login.loadStaticData(hash, new StreamReader(ocx)));
        return hash;
    }

    private static string WaitForLog(string dir, string last)
    {
        string log = Path.Combine(dir, "vault.log");
        TestDirs.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains(last + "\n"));
        return File.ReadAllText(log);
    }

    [Fact]
    public void LoadStaticDataReadsVersion2AndVersion1()
    {
        string dir = TestDirs.New();
        try
        {
            Hashtable hash = Settings(Layout(dir, 1433));
            MainLibrary.EncryptionUtils eu = new MainLibrary.EncryptionUtils();
            Assert.Equal("2.0", hash["version"]);
            Assert.Equal("Data Source=127.0.0.1,1433;User ID=sa;Password=x;Initial Catalog=vault;", hash["connstr"]);
            Assert.Equal(hash["connstr"], ((GetMssqlData)hash["getmssqldata"]).connStr);
            Assert.Equal("x", hash["imppassword"]);
            Assert.Equal("local", eu.DecodeUrlEncodedStringB((string)hash["storagemode"]));
            Assert.Equal(dir + "/root\\bin\\", hash["bindir"]);
            Assert.Equal("http://127.0.0.1/vaultws/", hash["webServiceUrl"]);
            Assert.Equal("sql server 2005", hash["databasetype"]);

            string v1 = Path.Combine(dir, "v1.ocx");
            File.WriteAllLines(v1, new[] { eu.EncodeUrlEncodedStringB("Data Source=db1"), "d:\\users\\", eu.EncodeUrlEncodedStringB("sa"),
                "pw", "30", "vft", "10.0.0.1", "ws", "d:\\vault", "e@x", "vault", eu.EncodeUrlEncodedStringB(" secret "), ".", "on",
                "key", "private", "bucket", "amazon", "pipe", "return", "store", "pass", "end" });
            hash = Settings(v1);
            Assert.Equal("1.0", hash["version"]);
            Assert.Equal("Data Source=db1", hash["connstr"]);
            Assert.Equal("secret", hash["imppassword"]);
            Assert.Equal("amazon", hash["storagemode"]);
            Assert.Equal("d:\\vault\\resources\\", hash["resourcedir"]);
            Assert.Equal("http://10.0.0.1/ws/", hash["webServiceUrl"]);
            Assert.Equal("sql server 2000", hash["databasetype"]);
            Assert.Equal(0, Login.loadStaticData(null, new StreamReader(v1)));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void ProcessUserInfoStartsTheVaultAndOverwriteBinFolderStopsIt()
    {
        string dir = TestDirs.New(), user = NewUser(), home = Path.Combine(dir, "users", user);
        using (SqlServerStandIn sql = new SqlServerStandIn())
        try
        {
            string ocx = Layout(dir, sql.Port);
            sql.Insert("ACCOUNT_TYPES", 1, "gold", 5000);
            sql.Insert("USERS (zz_row_id, username, force_binoverwrite, account_type, password_expiration_date)", 7, user, "2", "gold", "2001-01-01");
            sql.Insert("DEPOSITED_FILES", 7, 100, 1);
            sql.Insert("DEPOSITED_FILES", 7, 50, 1);
            sql.Insert("DEPOSITED_FILES", 7, 999, 0);
            Hashtable hash = Settings(ocx), procs = new Hashtable();
            GetMssqlData md = (GetMssqlData)hash["getmssqldata"];
            Func<DataSet> row = () => md.getMssqlData("SELECT * FROM USERS WHERE zz_row_id = 7");
            Func<object[]> state = () => md.getMssqlData("SELECT vault_process_id, force_binoverwrite FROM USERS WHERE zz_row_id = 7").Tables[0].Rows[0].ItemArray;

            Assert.Equal(0, Login.processUserInfo(md.getMssqlData("SELECT * FROM USERS WHERE zz_row_id = 8"), hash, procs));
            Assert.Equal(1, Login.processUserInfo(row(), hash, procs));
            SpawnProcessResult spr = (SpawnProcessResult)hash["spr"];
            foreach (string d in new[] { "pub", "cfg", "thevault3", "deposit", "withdraw", "arc/1", "arc/2", "arc/3" })
                Assert.True(Directory.Exists(Path.Combine(home, d)), d);
            foreach (string f in new[] { user + ".exe", user + ".pdb", "MainLibrary.dll", "SharpZipLib.pdb", "TheVaultLib.dll", "../cfg/" + user + ".dat" })
                Assert.True(File.Exists(Path.Combine(home, "bin", f)), f);
            string log = WaitForLog(home, "threaded on");
            foreach (string line in new[] { "SetMssqlConn \"" + sql.ConnStr + "\"", "SetUserId \"7\"", "impersonate \"vault\" \".\" \"x\"",
                "loadProfile \"" + dir + "/users\\" + user + "\\cfg\\" + user + ".dat\"", "amazons3 off", "startScan" })
                Assert.Contains(line + "\n", log);
            Assert.Equal(user, Process.GetProcessById(spr.pid).ProcessName);
            Assert.Equal(new object[] { spr.pid.ToString(), "0" }, state());
            Assert.Equal(5000L, hash["account_capacity"]);
            Assert.Equal(150L, hash["storage_size"]);
            Assert.Equal("1", hash["passwordexpired"]);
            Assert.Equal("0", hash["force_binoverwrite"]);

            // Logging in again while the vault runs leaves it alone.
            md.getMssqlData("UPDATE USERS SET password_expiration_date = '2999-01-01' WHERE zz_row_id = 7");
            hash = Settings(ocx);
            Assert.Equal(1, Login.processUserInfo(row(), hash, procs));
            Assert.Null(hash["spr"]);
            Assert.Equal("0", hash["passwordexpired"]);
            Assert.Same(spr, procs[user]);

            hash["kill_username"] = user;
            Assert.Equal(1, Login.overwriteBinFolder(null, hash, procs, null));
            Assert.True(spr.proc.HasExited);
            Assert.Equal(new object[] { DBNull.Value, "0" }, state());

            // A new login with storagemode amazon starts a new vault with S3 on.
            hash = Settings(ocx);
            hash["storagemode"] = new MainLibrary.EncryptionUtils().EncodeUrlEncodedStringB("amazon");
            Assert.Equal(1, Login.processUserInfo(row(), hash, new Hashtable()));
            Assert.NotEqual(spr.pid, ((SpawnProcessResult)hash["spr"]).pid);
            log = WaitForLog(home, "amazons3 on\nstartScan\nthreaded on");
            Assert.EndsWith("amazons3 on\nstartScan\nthreaded on\n", log);
            Assert.Equal(2, log.Split('\n').Count(l => l.StartsWith("SetMssqlConn")));
        }
        finally
        {
            foreach (Process p in Process.GetProcessesByName(user))
                p.Kill();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void SpawnProcessStartsFeedsAndKillsTheVault()
    {
        string dir = TestDirs.New();
        SpawnProcessResult spr = SpawnProcess.runProgram2(TestDirs.Root + "/stubs/bin/thevault3cmdline.exe", "\"admin\" \"debug\"", dir, false);
        try
        {
            SpawnProcess.SendProcessCmdById(spr.pid, "startScan\r\n", spr);
            // The id alone reaches the same input; nothing else is written to it.
            SpawnProcess.SendProcessCmdById(spr.pid, "threaded on");
            Assert.Equal("startScan\nthreaded on\n", WaitForLog(dir, "threaded on"));
            SpawnProcess.KillProcessById(spr.pid);
            Assert.True(spr.proc.WaitForExit(5000));
        }
        finally
        {
            if (!spr.proc.HasExited)
                spr.proc.Kill();
            Directory.Delete(dir, true);
        }

        SpawnProcessResult missing = SpawnProcess.runProgram2("/no/such/vault.exe", "", "/tmp", false);
        Assert.Equal(-1, missing.pid);
        Assert.Null(missing.proc);
        Assert.Contains("/no/such/vault.exe", missing.info);
        SpawnProcess.SendProcessCmdById(-1, "startScan\r\n", missing);
    }
}
