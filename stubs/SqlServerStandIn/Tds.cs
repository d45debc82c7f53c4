// A stand-in for SQL Server that hands statements to PostgreSQL.
// This file: TDS packets, tokens and values (what the SqlClient library sends and reads).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn;

// A column of a result set, a parameter or a bulk load column, with its TDS type.
sealed class TdsColumn
{
  public string Name = "";
  public byte Type;
  public int Size;          // bytes; -1 for the (max) types sent in chunks

  public TdsColumn() { }
  public TdsColumn(string name, byte type, int size) { Name = name; Type = type; Size = size; }
}

static class Tds
{
  public const byte Batch = 1, Rpc = 3, Reply = 4, Attention = 6, BulkLoad = 7, Login7 = 16, PreLogin = 18;
  public const byte IntN = 0x26, BitN = 0x68, FloatN = 0x6D, DateTimeN = 0x6F, NVarChar = 0xE7;
  public const byte DoneToken = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
  public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;

  // Cyrillic_General_CI_AS: LCID 0x0419, case, kana and width insensitive; code page 1251.
  public static readonly byte[] Collation = { 0x19, 0x04, 0xD0, 0x00, 0x00 };
  public const string CollationName = "Cyrillic_General_CI_AS";

  static readonly DateTime BaseDate = new(1900, 1, 1);

  // Size of the fixed-length types (INT1, BIT, INT2, INT4, FLT4, DATETIME, FLT8, INT8), else -1.
  public static int FixedSize(byte t) => t switch
  {
    0x30 or 0x32 => 1, 0x34 => 2, 0x38 or 0x3B => 4, 0x3D or 0x3E or 0x7F => 8, _ => -1
  };

  public static bool IsByteLength(byte t) => t == IntN || t == BitN || t == FloatN || t == DateTimeN;
  public static bool IsShortLength(byte t) => t == 0xA5 || t == 0xA7 || t == 0xAD || t == 0xAF || t == 0xE7 || t == 0xEF;
  public static bool IsLongLength(byte t) => t == 0x22 || t == 0x23 || t == 0x63;
  public static bool IsText(byte t) => t == 0xA7 || t == 0xAF || t == 0xE7 || t == 0xEF || t == 0x23 || t == 0x63;
  public static bool IsUnicode(byte t) => t == 0xE7 || t == 0xEF || t == 0x63;

  // datetime: days since 1900-01-01 and 1/300 s since midnight, kept to the millisecond.
  public static DateTime ToDateTime(int days, uint ticks300) =>
    BaseDate.AddDays(days).AddMilliseconds(Math.Round(ticks300 * 10.0 / 3.0));

  public static void FromDateTime(DateTime value, out int days, out uint ticks300)
  {
    days = (value.Date - BaseDate).Days;
    ticks300 = (uint)Math.Round((value - value.Date).Ticks * 300.0 / TimeSpan.TicksPerSecond);
    if (ticks300 >= 25920000) { days++; ticks300 = 0; }
  }

  // Reads one message: its packets up to the one marked end-of-message.
  public static byte[] ReadMessage(Stream s, out byte type, out byte status)
  {
    var header = new byte[8];
    var data = new MemoryStream();
    type = status = 0;
    for (bool first = true; ; first = false)
    {
      s.ReadExactly(header, 0, 8);
      int length = (header[2] << 8) | header[3];
      if (length < 8) throw new InvalidDataException("bad TDS packet length");
      var body = new byte[length - 8];
      s.ReadExactly(body, 0, body.Length);
      data.Write(body, 0, body.Length);
      if (first) { type = header[0]; status = header[1]; }
      if ((header[1] & 0x01) != 0) return data.ToArray();
    }
  }
}

// Reads the client's messages: LOGIN7 fields, RPC parameters, bulk load rows.
sealed class TdsReader
{
  readonly byte[] _b;
  int _p;

  public TdsReader(byte[] data) { _b = data; }

  public int Position => _p;
  public bool AtEnd => _p >= _b.Length;

  public byte Byte() => _b[_p++];
  public ushort UShort() { _p += 2; return BitConverter.ToUInt16(_b, _p - 2); }
  public int Int() { _p += 4; return BitConverter.ToInt32(_b, _p - 4); }
  public long Long() { _p += 8; return BitConverter.ToInt64(_b, _p - 8); }

  public byte[] Bytes(int n)
  {
    if (n < 0 || _p + n > _b.Length) throw new InvalidDataException("TDS message ends early");
    _p += n;
    return _b[(_p - n).._p];
  }

  public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
  public string BString() => Unicode(Byte());
  public string UsString() => Unicode(UShort());

  // A LOGIN7 string: its offset and length in characters stand at the given place.
  public string LoginString(int at) =>
    Encoding.Unicode.GetString(_b, BitConverter.ToUInt16(_b, at), 2 * BitConverter.ToUInt16(_b, at + 2));

  // Skips ALL_HEADERS (transaction descriptor) at the start of a batch or an RPC.
  public void SkipAllHeaders()
  {
    int total = BitConverter.ToInt32(_b, _p);
    if (total >= 4 && total <= _b.Length - _p) _p += total;
  }

  public TdsColumn TypeInfo()
  {
    var c = new TdsColumn { Type = Byte() };
    if (Tds.FixedSize(c.Type) >= 0) c.Size = Tds.FixedSize(c.Type);
    else if (Tds.IsByteLength(c.Type)) c.Size = Byte();
    else if (Tds.IsShortLength(c.Type))
    {
      int n = UShort();
      c.Size = n == 0xFFFF ? -1 : n;
      if (Tds.IsText(c.Type)) Bytes(5);
    }
    else if (Tds.IsLongLength(c.Type))
    {
      c.Size = Int();
      if (c.Type != 0x22) Bytes(5);
    }
    else throw new NotSupportedException($"The stand-in for SQL Server does not carry TDS type 0x{c.Type:X2}.");
    return c;
  }

  // Reads one value of the given type; null for NULL.
  public object Value(TdsColumn c)
  {
    byte[] raw;
    if (Tds.FixedSize(c.Type) >= 0) raw = Bytes(c.Size);
    else if (Tds.IsByteLength(c.Type)) raw = Bytes(Byte());
    else if (Tds.IsShortLength(c.Type) && c.Size >= 0)
    {
      int n = UShort();
      return n == 0xFFFF ? null : Decode(c, Bytes(n));
    }
    else if (Tds.IsShortLength(c.Type))
    {
      if (Long() == -1) return null;
      var m = new MemoryStream();
      for (int chunk = Int(); chunk != 0; chunk = Int()) m.Write(Bytes(chunk));
      return Decode(c, m.ToArray());
    }
    else
    {
      int n = Int();
      return n == -1 ? null : Decode(c, Bytes(n));
    }
    return raw.Length == 0 ? null : Decode(c, raw);
  }

  static object Decode(TdsColumn c, byte[] raw)
  {
    switch (c.Type)
    {
      case 0x30: case 0x34: case 0x38: case 0x7F: case Tds.IntN:
        return raw.Length switch
        {
          1 => raw[0], 2 => BitConverter.ToInt16(raw), 4 => BitConverter.ToInt32(raw), _ => (object)BitConverter.ToInt64(raw)
        };
      case 0x32: case Tds.BitN:
        return raw[0] != 0;
      case 0x3B: case 0x3E: case Tds.FloatN:
        return raw.Length == 4 ? BitConverter.ToSingle(raw) : BitConverter.ToDouble(raw);
      case 0x3D: case Tds.DateTimeN:
        return Tds.ToDateTime(BitConverter.ToInt32(raw), BitConverter.ToUInt32(raw, 4));
      default:
        if (Tds.IsUnicode(c.Type)) return Encoding.Unicode.GetString(raw);
        return Tds.IsText(c.Type) ? Encoding.GetEncoding(1251).GetString(raw) : raw;   // varchar: the collation above
    }
  }
}

// Builds the server's replies and sends them in packets of the agreed size.
sealed class TdsWriter
{
  readonly Stream _net;
  MemoryStream _m = new();
  byte _packetId = 1;

  public int PacketSize = 4096;
  public ushort Spid;

  public TdsWriter(Stream net, ushort spid) { _net = net; Spid = spid; }

  public void Byte(byte v) => _m.WriteByte(v);
  public void UShort(int v) { _m.WriteByte((byte)v); _m.WriteByte((byte)(v >> 8)); }
  public void Int(int v) => _m.Write(BitConverter.GetBytes(v));
  public void Long(long v) => _m.Write(BitConverter.GetBytes(v));
  public void Bytes(byte[] v) => _m.Write(v);
  public void BString(string s) { Byte((byte)s.Length); _m.Write(Encoding.Unicode.GetBytes(s)); }
  public void UsString(string s) { UShort(s.Length); _m.Write(Encoding.Unicode.GetBytes(s)); }

  public void EnvChange(byte type, string newValue, string oldValue)
  {
    Byte(0xE3);
    UShort(3 + 2 * (newValue.Length + oldValue.Length));
    Byte(type);
    BString(newValue);
    BString(oldValue);
  }

  public void EnvCollation()
  {
    Bytes(new byte[] { 0xE3, 8, 0, 7, 5 });
    Bytes(Tds.Collation);
    Byte(0);
  }

  // LOGINACK for TDS 7.2 and the given server version (9.x makes the client ask INFORMATION_SCHEMA).
  public void LoginAck(string program, byte major, byte minor, int build)
  {
    Byte(0xAD);
    UShort(10 + 2 * program.Length);
    Bytes(new byte[] { 1, 0x72, 0x09, 0x00, 0x02 });
    BString(program);
    Bytes(new[] { major, minor, (byte)(build >> 8), (byte)build });
  }

  // An ERROR (or INFO) token; the client turns errors into a SqlException.
  public void Message(bool error, int number, byte severity, string text, string server)
  {
    if (text.Length > 4000) text = text.Substring(0, 4000);
    Byte(error ? (byte)0xAA : (byte)0xAB);
    UShort(14 + 2 * (text.Length + server.Length));
    Int(number);
    Byte(1);
    Byte(severity);
    UsString(text);
    BString(server);
    Byte(0);
    Int(1);
  }

  public void Done(byte token, ushort status, ushort command, long count)
  {
    Byte(token);
    UShort(status);
    UShort(command);
    Long(count);
  }

  public void ColMetadata(IList<TdsColumn> columns)
  {
    Byte(0x81);
    UShort(columns.Count);
    foreach (var c in columns)
    {
      Int(0);
      UShort(0x0009);   // nullable, updatability unknown
      Byte(c.Type);
      if (c.Type == Tds.NVarChar) { UShort(0xFFFF); Bytes(Tds.Collation); }
      else Byte((byte)c.Size);
      BString(c.Name.Length > 128 ? c.Name.Substring(0, 128) : c.Name);
    }
  }

  public void Row(IList<TdsColumn> columns, object[] values)
  {
    Byte(0xD1);
    for (int i = 0; i < columns.Count; i++) Value(columns[i], values[i]);
  }

  void Value(TdsColumn c, object v)
  {
    var inv = CultureInfo.InvariantCulture;
    if (c.Type == Tds.NVarChar)
    {
      // nvarchar(max): total length, then chunks up to an empty one
      byte[] data = v == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, inv));
      Long(data == null ? -1 : data.Length);
      if (data == null) return;
      if (data.Length > 0) { Int(data.Length); Bytes(data); }
      Int(0);
      return;
    }
    if (v == null) { Byte(0); return; }
    Byte((byte)c.Size);
    switch (c.Type)
    {
      case Tds.IntN:
        long l = Convert.ToInt64(v, inv);
        for (int i = 0; i < c.Size; i++) Byte((byte)(l >> (8 * i)));
        break;
      case Tds.BitN:
        Byte(Convert.ToBoolean(v, inv) ? (byte)1 : (byte)0);
        break;
      case Tds.FloatN:
        Bytes(c.Size == 4 ? BitConverter.GetBytes(Convert.ToSingle(v, inv)) : BitConverter.GetBytes(Convert.ToDouble(v, inv)));
        break;
      case Tds.DateTimeN:
        Tds.FromDateTime((DateTime)v, out int days, out uint ticks);
        Int(days);
        Bytes(BitConverter.GetBytes(ticks));
        break;
    }
  }

  // Sends what was gathered, the last packet marked end-of-message; while a result set is written
  // (end false), only whole packets go, so a long result set is not held in memory.
  public void Send(bool end = true)
  {
    int body = PacketSize - 8, p = 0;
    if (!end && _m.Length < body * 4) return;
    byte[] all = _m.ToArray();
    int stop = end ? all.Length : (all.Length - 1) / body * body;
    do
    {
      int n = Math.Min(body, stop - p);
      Packet(all, p, n, end && p + n >= all.Length);
      p += n;
    } while (p < stop);
    _m = new MemoryStream();
    _m.Write(all, p, all.Length - p);
    if (end) _net.Flush();
  }

  void Packet(byte[] data, int offset, int count, bool last)
  {
    byte[] h = { Tds.Reply, last ? (byte)1 : (byte)0, (byte)((count + 8) >> 8), (byte)(count + 8), (byte)(Spid >> 8), (byte)Spid, _packetId++, 0 };
    _net.Write(h, 0, 8);
    _net.Write(data, offset, count);
  }
}
