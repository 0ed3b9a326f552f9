using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Runs the SQL Server stand-in (stubs/SqlServer/sqlserver.py) on a free loopback port over a new
/// database made from MainLibrary's schema; Dispose stops it and deletes the database.
/// </summary>
public sealed class SqlServerStandIn : IDisposable
{
    public readonly string Db = Path.Combine(Path.GetTempPath(), "vault-" + Guid.NewGuid().ToString("N") + ".db");
    public readonly int Port;
    private readonly Process proc;

    public SqlServerStandIn()
    {
        Port = TestDirs.FreePort();
        proc = Python(TestDirs.Root + "/stubs/SqlServer/sqlserver.py", "--port", Port, "--db", Db, "--schema", TestDirs.Root + "/MainLibrary/sql/schema.sql");
        if (proc.StandardOutput.ReadLine() == null)
            throw new Exception("sqlserver.py did not start");
    }

    public string ConnStr => "Data Source=127.0.0.1," + Port + ";User ID=sa;Password=x;Initial Catalog=vault;";

    /// <summary>Adds a row straight to the database, the values as SQLite parameters.</summary>
    public void Insert(string table, params object[] values)
    {
        Process p = Python(new object[] { "-c", "import sqlite3,sys; c=sqlite3.connect(sys.argv[1]); c.execute('INSERT INTO %s VALUES (%s)'"
            + " % (sys.argv[2], ','.join('?' * len(sys.argv[3:]))), sys.argv[3:]); c.commit()", Db, table }.Concat(values).ToArray());
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new Exception("insert into " + table + " failed");
    }

    public void Dispose()
    {
        if (!proc.HasExited)
            proc.Kill();
        proc.WaitForExit();
        File.Delete(Db);
    }

    private static Process Python(params object[] args)
    {
        return Process.Start(new ProcessStartInfo("/usr/bin/python3", string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
    }
}
