// A stand-in for SQL Server that hands statements to PostgreSQL.
// This file: one client connection with its own PostgreSQL connection: login, batches, RPC calls
// (sp_executesql), bulk loads; results, row counts and errors go back as TDS tokens.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

sealed class ClientConnection
{
  const string Server = "SqlServerStandIn";
  static int _lastSpid = 50;
  static readonly Dictionary<string, int> Numbers = new() {
    ["42P01"] = 208, ["42703"] = 207, ["42P07"] = 2714, ["42P04"] = 1801, ["3D000"] = 911, ["23505"] = 2627,
    ["23502"] = 515, ["22003"] = 220, ["42601"] = 102 };

  readonly TcpClient _client;
  readonly NetworkStream _net;
  readonly TdsWriter _w;
  readonly string _who;

  NpgsqlConnection _pg;
  string _pgDb = "", _db = "master", _loginDb = "master";
  bool _noCount, _fmtOnly, _settingsChanged;
  string _bulkTable;

  public ClientConnection(TcpClient client)
  {
    _client = client;
    _net = client.GetStream();
    _w = new TdsWriter(_net, (ushort)Interlocked.Increment(ref _lastSpid));
    _who = "#" + _w.Spid + " " + client.Client.RemoteEndPoint;
  }

  public void Run()
  {
    try
    {
      while (true) Handle(Tds.ReadMessage(_net, out byte type, out byte status), type, status);
    }
    catch (Exception e) when (e is EndOfStreamException || e is IOException) { }
    catch (Exception e) { Program.Log(_who + " closed on error: " + e); }
    finally
    {
      if (_pg != null) Program.Log(_who + " disconnected");
      _pg?.Dispose();
      _client.Dispose();
    }
  }

  void Handle(byte[] msg, byte type, byte status)
  {
    if ((status & 0x18) != 0) Reset();   // a pooled connection taken again
    switch (type)
    {
      case Tds.PreLogin:
        // VERSION 9.0.5000, ENCRYPTION not supported, INSTOPT, MARS off.
        _w.Bytes(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 9, 0, 0x13, 0x88, 0, 0, 2, 0, 0 });
        break;
      case Tds.Login7:
        if (!Login(msg)) throw new EndOfStreamException();
        return;
      case Tds.Batch:
        var r = new TdsReader(msg);
        r.SkipAllHeaders();
        Execute(r.Unicode((msg.Length - r.Position) / 2), new Dictionary<string, object>(), false);
        return;
      case Tds.Rpc:
        Rpc(msg);
        return;
      case Tds.BulkLoad:
        Bulk(msg);
        break;
      case Tds.Attention:   // the client's cancel, sent once the reply it waited for has come
        _w.Done(Tds.DoneToken, Tds.DoneAttention, 0, 0);
        break;
      default:
        _w.Message(true, 40000, 16, "The stand-in for SQL Server does not carry TDS message type " + type + ".", Server);
        _w.Done(Tds.DoneToken, Tds.DoneError, 0, 0);
        break;
    }
    _w.Send();
  }

  /// <summary>
  /// No password is read or checked here: any login name is accepted once its database opens,
  /// unlike SQL Server, which authenticates the login before opening a database.
  /// </summary>
  bool Login(byte[] msg)
  {
    var r = new TdsReader(msg);
    int packetSize = BitConverter.ToInt32(msg, 8);
    string user = r.LoginString(40), app = r.LoginString(48), database = r.LoginString(68);
    if (database.Length == 0) database = "master";
    try
    {
      Open(database);
    }
    catch (Exception e)
    {
      Program.Log(_who + " login of " + user + " to " + database + " failed: " + e.Message);
      _w.Message(true, 4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed. " + e.Message, Server);
      _w.Message(true, 18456, 14, "Login failed for user '" + user + "'.", Server);
      _w.Done(Tds.DoneToken, Tds.DoneError, 0, 0);
      _w.Send();
      return false;
    }
    _loginDb = _db;
    int size = packetSize >= 512 && packetSize <= 32767 ? packetSize : 4096;
    _w.EnvChange(1, _db, "master");
    _w.EnvCollation();
    _w.EnvChange(2, "us_english", "");
    _w.LoginAck(Server, 9, 0, 5000);
    _w.EnvChange(4, size.ToString(CultureInfo.InvariantCulture), "4096");
    _w.Done(Tds.DoneToken, 0, 0, 0);
    _w.Send();
    _w.PacketSize = size;
    Program.Log(_who + " login of " + user + " (" + app + ") to " + _db);
    return true;
  }

  // Back to the login database and the default settings.
  void Reset()
  {
    _noCount = false;
    _bulkTable = null;
    if (!string.Equals(_db, _loginDb, StringComparison.OrdinalIgnoreCase) || _pg?.State != ConnectionState.Open) Open(_loginDb);
    if (_settingsChanged) Sql("reset all");
    _settingsChanged = false;
  }

  // SQL Server database names map to lower-case PostgreSQL ones; master to the maintenance database.
  static string PgDatabase(string name) =>
    name.Equals("master", StringComparison.OrdinalIgnoreCase) ? Program.MaintenanceDb : name.ToLowerInvariant();

  static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

  // Switches to another database: a new PostgreSQL connection, made ready on first use.
  void Open(string database)
  {
    string pgDb = PgDatabase(database);
    var cs = new NpgsqlConnectionStringBuilder(Program.PgConnection) { Database = pgDb, SearchPath = "dbo", CommandTimeout = 0, ApplicationName = Server };
    var pg = new NpgsqlConnection(cs.ConnectionString);
    try
    {
      pg.Open();
      Catalog.Prepare(pg, pgDb);
      if (pgDb == Program.MaintenanceDb) database = "master";
      else
        using (var cmd = new NpgsqlCommand("select " + Catalog.DatabaseName + " from pg_database d where d.datname = current_database()", pg))
          database = (string)cmd.ExecuteScalar();
    }
    catch (Exception e)
    {
      pg.Dispose();
      if (e is PostgresException pe && pe.SqlState == "3D000")
        throw new TsqlException(911, "Database '" + database + "' does not exist. Make sure that the name is entered correctly.");
      throw;
    }
    _pg?.Dispose();
    _pg = pg;
    _pgDb = pgDb;
    _db = database;
    _settingsChanged = false;
  }

  void Rpc(byte[] msg)
  {
    var r = new TdsReader(msg);
    r.SkipAllHeaders();
    int n = r.UShort();
    // Of the numbered procedure ids only 10 is known; any other id becomes the name "?" and, like
    // any name not ending in sp_executesql, fails with 2812 below, where SQL Server would run the
    // procedure.
    string proc = n == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.Unicode(n);
    r.UShort();
    var values = new List<(string name, object value)>();
    try
    {
      while (!r.AtEnd)
      {
        string name = r.BString().TrimStart('@').ToLowerInvariant();
        r.Byte();
        values.Add((name, r.Value(r.TypeInfo())));
      }
      if (!proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0 || !(values[0].value is string))
        throw new TsqlException(2812, "Could not find stored procedure '" + proc + "'.");
    }
    catch (Exception e) when (e is TsqlException || e is NotSupportedException)
    {
      Error(e, Tds.DoneInProc);
      _w.Done(Tds.DoneProc, Tds.DoneError, 0, 0);
      _w.Send();
      return;
    }
    // The second RPC argument, the parameter declaration string of sp_executesql, is skipped and
    // never checked against the values that follow, unlike SQL Server, which parses it and types
    // the parameters by it.
    Execute((string)values[0].value, values.Skip(2).ToDictionary(v => v.name, v => v.value), true);
  }

  // Runs a batch statement by statement; the first error ends it, as an ERROR token.
  void Execute(string text, Dictionary<string, object> prms, bool rpc)
  {
    byte done = rpc ? Tds.DoneInProc : Tds.DoneToken;
    bool failed = _fmtOnly = false;   // FMTONLY lasts at most to the end of the batch that set it
    Program.Trace(_who + " " + _db + (rpc ? " rpc: " : " batch: ") + text);
    try
    {
      var meta = Catalog.Recognize(text, _db, Program.MaintenanceDb);
      var t = meta == null ? new Translator(text) : null;
      foreach (var st in t?.Statements ?? new List<PgStatement> { meta }) Run(st, prms, t != null, done);
    }
    catch (Exception e) when (e is TsqlException || e is NpgsqlException || e is NotSupportedException || e is InvalidCastException)
    {
      failed = true;
      Error(e, done);
    }
    _w.Done(rpc ? Tds.DoneProc : Tds.DoneToken, failed ? Tds.DoneError : (ushort)0, 0, 0);
    _w.Send();
  }

  void Error(Exception e, byte done)
  {
    int number = e is TsqlException te ? te.Number : 50000;
    string text = e.Message;
    if (e is PostgresException pe)
    {
      text = pe.MessageText + (pe.Detail != null ? " (" + pe.Detail + ")" : "");
      number = Numbers.TryGetValue(pe.SqlState, out int n) ? n : 50000;
    }
    Program.Log(_who + " error " + number + ": " + text);
    // Every error goes out at severity 16, and a PostgreSQL state missing from Numbers goes out as
    // 50000, whereas SQL Server gives each error its own number and severity.
    _w.Message(true, number, 16, text, Server);
    _w.Done(done, Tds.DoneError | Tds.DoneMore, 0, 0);
  }

  void Run(PgStatement st, Dictionary<string, object> prms, bool declared, byte done)
  {
    if (_pg?.State != ConnectionState.Open) Open(_db);
    switch (st.Kind)
    {
      case Kind.Set:
        if (st.Name == "nocount") _noCount = st.Value == "on";
        if (st.Name == "fmtonly") _fmtOnly = st.Value == "on";
        if (st.Name == "dateformat")
        {
          Sql("set datestyle = 'ISO, " + (st.Value == "dmy" || st.Value == "ymd" ? st.Value : "mdy") + "'");
          _settingsChanged = true;
        }
        break;   // other options (ANSI_NULLS, LANGUAGE, ...) change nothing here
      case Kind.Use:
        string old = _db;
        Open(st.Name);
        _w.EnvChange(1, _db, old);
        break;
      case Kind.CreateDatabase:
        string pgDb = Quote(PgDatabase(st.Name));
        Sql("create database " + pgDb);
        Sql("comment on database " + pgDb + " is " + Translator.Literal(st.Name));
        Catalog.Stale(PgDatabase(st.Name), true);
        break;
      case Kind.BulkInsert:
        _bulkTable = st.Name;
        break;
      case Kind.Exec when st.Name.StartsWith("sp_tablecollations", StringComparison.Ordinal):
        Query(Catalog.TableCollations(st.Value), prms, declared, done);
        return;
      case Kind.Exec:
        // No stored procedure but sp_tablecollations is run: EXEC of any other name fails with
        // 2812, even where SQL Server has that system procedure.
        throw new TsqlException(2812, "Could not find stored procedure '" + st.Name + "'.");
      default:
        Query(st, prms, declared, done);
        return;
    }
    _w.Done(done, Tds.DoneMore, 0, 0);
  }

  void Sql(string sql)
  {
    Program.Trace(_who + " pg: " + sql);
    using var cmd = new NpgsqlCommand(sql, _pg);
    cmd.ExecuteNonQuery();
  }

  // Runs a statement on PostgreSQL and writes its result set or its row count.
  void Query(PgStatement st, Dictionary<string, object> prms, bool declared, byte done)
  {
    string sql = st.Sql;
    if (_fmtOnly)
    {
      if (st.Kind != Kind.Query) { _w.Done(done, Tds.DoneMore, 0, 0); return; }
      sql = "select * from (" + sql + ") as fmtonly limit 0";
    }
    Program.Trace(_who + " pg: " + sql);
    using var cmd = new NpgsqlCommand(sql, _pg);
    foreach (string name in st.Params)
    {
      // In a plain batch (declared is false) an undeclared @name is bound as NULL, where SQL
      // Server raises error 137; only RPC calls raise it here.
      if (!prms.TryGetValue(name, out object value) && declared)
        throw new TsqlException(137, "Must declare the scalar variable \"@" + name + "\".");
      cmd.Parameters.Add(Parameter(value));
    }
    long count;
    ushort status = Tds.DoneMore | Tds.DoneCount;
    if (st.Kind == Kind.Query)
    {
      var known = Catalog.Columns(_pg, _pgDb);
      using var r = cmd.ExecuteReader();
      count = Result(r, known);
    }
    else
    {
      count = cmd.ExecuteNonQuery();
      if (st.Kind == Kind.Ddl) status = Tds.DoneMore;
      foreach (string after in st.After) Sql(after);
      if (st.Kind == Kind.Ddl) Catalog.Stale(_pgDb);
    }
    if (_noCount) status = Tds.DoneMore;
    _w.Done(done, status, st.Command, count);
  }

  // Numbers and dates go typed; strings and NULLs untyped, PostgreSQL takes their type from where they stand.
  static NpgsqlParameter Parameter(object value) => new NpgsqlParameter
  {
    Value = value switch { null => DBNull.Value, byte b => (short)b, bool b => b ? (short)1 : (short)0, _ => value },
    NpgsqlDbType = value switch
    {
      byte or short or bool => NpgsqlDbType.Smallint, int => NpgsqlDbType.Integer, long => NpgsqlDbType.Bigint,
      float => NpgsqlDbType.Real, double => NpgsqlDbType.Double, DateTime => NpgsqlDbType.Timestamp, byte[] => NpgsqlDbType.Bytea,
      _ => NpgsqlDbType.Unknown
    }
  };

  // Writes a result set. Columns of tables made through the stand-in come back under their original
  // names and as their T-SQL types (tinyint, bit, ...).
  long Result(NpgsqlDataReader r, Dictionary<long, (string Name, string Type)> known)
  {
    var schema = r.GetColumnSchema();
    var columns = new List<TdsColumn>();
    for (int i = 0; i < r.FieldCount; i++)
    {
      string name = schema[i].ColumnName, type = null;
      if (known.TryGetValue(Catalog.Key(schema[i].TableOID, schema[i].ColumnAttributeNumber ?? 0), out var orig))
      {
        type = orig.Type;
        if (orig.Name.ToLowerInvariant() == name) name = orig.Name;
      }
      if (name == "?column?") name = "";
      columns.Add(ColumnType(name, type, r.GetDataTypeOID(i)));
    }
    _w.ColMetadata(columns);
    long rows = 0;
    var values = new object[columns.Count];
    while (r.Read())
    {
      for (int i = 0; i < values.Length; i++)
        values[i] = r.IsDBNull(i) ? null : r.GetValue(i) switch
        {
          DateTime d when d.Kind == DateTimeKind.Utc => d.ToLocalTime(),
          DateOnly day => day.ToDateTime(TimeOnly.MinValue),
          var v => v
        };
      _w.Row(columns, values);
      rows++;
      _w.Send(false);
    }
    return rows;
  }

  static TdsColumn ColumnType(string name, string tsqlType, uint oid)
  {
    string t = tsqlType?.Split('(')[0];
    if (t == "tinyint") return new TdsColumn(name, Tds.IntN, 1);
    if (t == "bit" || oid == 16) return new TdsColumn(name, Tds.BitN, 1);
    return oid switch
    {
      21 => new TdsColumn(name, Tds.IntN, 2),
      23 => new TdsColumn(name, Tds.IntN, 4),
      20 or 26 => new TdsColumn(name, Tds.IntN, 8),
      700 => new TdsColumn(name, Tds.FloatN, 4),
      701 or 1700 => new TdsColumn(name, Tds.FloatN, 8),
      1082 or 1114 or 1184 => new TdsColumn(name, Tds.DateTimeN, 8),
      _ => new TdsColumn(name, Tds.NVarChar, -1)   // text and anything else, as nvarchar(max)
    };
  }

  // The rows SqlBulkCopy sends after 'insert bulk': copied into the table with COPY.
  void Bulk(byte[] msg)
  {
    string table = _bulkTable;
    _bulkTable = null;
    try
    {
      var r = new TdsReader(msg);
      if (table == null || r.Byte() != 0x81) throw new TsqlException(4804, "A bulk load must follow 'insert bulk' and start with its column metadata.");
      var columns = new List<TdsColumn>();
      for (int n = r.UShort(); n > 0; n--)
      {
        r.Int();
        r.UShort();
        var c = r.TypeInfo();
        if (Tds.IsLongLength(c.Type)) r.UsString();
        c.Name = r.BString();
        columns.Add(c);
      }
      var text = new StringBuilder();
      long rows = 0;
      for (byte token = r.Byte(); token == 0xD1; token = r.Byte(), rows++)
        text.Append(string.Join('\t', columns.Select(c => CopyText(r.Value(c))))).Append('\n');
      string sql = "copy " + table + " (" + string.Join(", ", columns.Select(c => Quote(c.Name.ToLowerInvariant()))) + ") from stdin";
      Program.Trace(_who + " pg: " + sql + " -- " + rows + " rows");
      using (var writer = _pg.BeginTextImport(sql)) writer.Write(text.ToString());
      _w.Done(Tds.DoneToken, _noCount ? (ushort)0 : Tds.DoneCount, 0, rows);
    }
    catch (Exception e) when (e is TsqlException || e is NpgsqlException || e is NotSupportedException)
    {
      Error(e, Tds.DoneToken);
      _w.Done(Tds.DoneToken, Tds.DoneError, 0, 0);
    }
  }

  static string CopyText(object v) => v switch
  {
    null => "\\N",
    bool b => b ? "1" : "0",
    DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
    float f => f.ToString("R", CultureInfo.InvariantCulture),
    double d => d.ToString("R", CultureInfo.InvariantCulture),
    byte[] bytes => "\\\\x" + Convert.ToHexString(bytes),
    IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
    _ => v.ToString().Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r")
  };
}
