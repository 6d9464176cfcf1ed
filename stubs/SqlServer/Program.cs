// Stand-in SQL Server for this project's tests and tries: it listens on 127.0.0.1 and speaks as much
// TDS 7.4 (MS-TDS) as System.Data.SqlClient uses — PRELOGIN without encryption, LOGIN7, SQL
// batches, RPC calls (procedures by name, sp_executesql), transaction-manager requests — and runs
// the SQL on a SQLite database file (Microsoft.Data.Sqlite). It bridges only what the project's SQL
// needs, answers P0TableInfoGet from SQLite's table info, and keeps procedures created with
// CREATE PROCEDURE name ... AS <statement>.
// Usage: dotnet SqlServer.dll [port (1433)] [database file (A0Platform.db)]
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

static class Program
{
    public static readonly ConcurrentDictionary<string, string> Procedures = new(StringComparer.OrdinalIgnoreCase);
    public static string ConnectionString;

    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        string file = args.Length > 1 ? args[1] : "A0Platform.db";
        ConnectionString = new SqliteConnectionStringBuilder { DataSource = file, DefaultTimeout = 30 }.ToString();
        using (var conn = new SqliteConnection(ConnectionString))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA journal_mode=WAL";
            cmd.ExecuteNonQuery();
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, database {Path.GetFullPath(file)}");
        while (true)
        {
            Socket socket = listener.AcceptSocket();
            new Thread(() => new Session(socket).Run()) { IsBackground = true }.Start();
        }
    }
}
