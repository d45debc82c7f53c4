// A stand-in for SQL Server that hands statements to PostgreSQL.
// This file: settings, the TCP listener and the log.
//
// Settings: environment variables, or the same as options (--port 14330 sets SQL_STANDIN_PORT):
//   SQL_STANDIN_PORT    TDS port (default 14330)
//   SQL_STANDIN_LISTEN  address to listen on (default 127.0.0.1)
//   SQL_STANDIN_PG      Npgsql connection string of the PostgreSQL server (default
//                       Host=127.0.0.1;Port=54329;Username=postgres); its Database, if given, stands
//                       for SQL Server's master (default postgres)
//   SQL_STANDIN_TRACE   1: log every batch and the PostgreSQL text it became
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Npgsql;

namespace SqlServerStandIn;

static class Program
{
  public static string PgConnection, MaintenanceDb = "postgres";
  static bool _trace;
  static readonly object LogLock = new();

  static void Main(string[] args)
  {
    for (int i = 0; i + 1 < args.Length; i += 2)
      Environment.SetEnvironmentVariable("SQL_STANDIN_" + args[i].TrimStart('-').ToUpperInvariant(), args[i + 1]);
    string Setting(string name, string byDefault) => Environment.GetEnvironmentVariable("SQL_STANDIN_" + name) ?? byDefault;
    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    PgConnection = Setting("PG", "Host=127.0.0.1;Port=54329;Username=postgres");
    _trace = Setting("TRACE", "0") == "1";
    var pg = new NpgsqlConnectionStringBuilder(PgConnection);
    if (!string.IsNullOrEmpty(pg.Database)) MaintenanceDb = pg.Database;
    var listener = new TcpListener(IPAddress.Parse(Setting("LISTEN", "127.0.0.1")), int.Parse(Setting("PORT", "14330")));
    listener.Start();
    Log("SQL Server stand-in listening on " + listener.LocalEndpoint + ", PostgreSQL at " + pg.Host + ":" + pg.Port);
    while (true)
    {
      var client = listener.AcceptTcpClient();
      client.NoDelay = true;
      new Thread(new ClientConnection(client).Run) { IsBackground = true }.Start();
    }
  }

  public static void Log(string text)
  {
    lock (LogLock) Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text);
  }

  public static void Trace(string text)
  {
    if (_trace) Log(text);
  }
}
