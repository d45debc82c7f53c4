/*
 * Builds test input files in memory, one record at a time, through a fluent chain, and writes them
 * under a hexadecimal file name. Status and Analog pack a payload with BinaryWriter, which writes
 * little-endian, and hand it to Record, which prepends a four-byte header.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TagsToSql.Tests {
  /// <summary>
  /// Writes .dtmx files: each record is a header (checksum, length, type, flags byte) and the
  /// packed DTMX_* payload.
  /// </summary>
  public class Dtmx {
    readonly List<byte> _bytes = new List<byte>();

    /// <summary>
    /// Whole seconds since 1970; the fraction is dropped, and Times writes the milliseconds
    /// separately.
    /// </summary>
    static uint Unix(DateTime dt) { return (uint)(dt - new DateTime(1970, 1, 1)).TotalSeconds; }

    static void Times(BinaryWriter w, DateTime fixDt, DateTime dt) {
      w.Write(Unix(fixDt)); w.Write((ushort)fixDt.Millisecond);
      w.Write(Unix(dt)); w.Write((ushort)dt.Millisecond);
    }

    /// <summary>
    /// Tma(1, 2, 10) is 0x0102000A: the channel in the top byte, the RTU in the next byte, and the
    /// point in the low 16 bits.
    /// </summary>
    public static uint Tma(int ch, int rtu, int point) { return (uint)((ch << 24) | (rtu << 16) | point); }

    public Dtmx Status(uint tma, DateTime dt, uint flags, byte value, ushort s2, bool badChecksum = false) {
      var ms = new MemoryStream(); var w = new BinaryWriter(ms);
      w.Write(tma); Times(w, dt, dt); w.Write(flags); w.Write(value); w.Write(s2);
      return Record(1, ms.ToArray(), badChecksum);
    }

    public Dtmx Analog(uint tma, DateTime dt, uint flags, float value, bool badChecksum = false, byte type = 2) {
      var ms = new MemoryStream(); var w = new BinaryWriter(ms);
      w.Write(tma); Times(w, dt, dt); w.Write(flags); w.Write(value);
      return Record(type, ms.ToArray(), badChecksum);
    }

    public Dtmx Record(byte type, byte[] payload, bool badChecksum = false) {
      // The checksum is the byte sum, modulo 256, of the length, the type and every payload byte;
      // badChecksum adds 1 to it.
      byte chks = (byte)(payload.Length + type);
      foreach (byte b in payload) chks += b;
      if (badChecksum) chks++;
      _bytes.AddRange(new byte[] { chks, (byte)payload.Length, type, 0 });
      _bytes.AddRange(payload);
      return this;
    }

    public byte[] ToArray() { return _bytes.ToArray(); }

    public string Save(string dir, ulong fileId) {
      Directory.CreateDirectory(dir);
      // fileId 0x1A gives the file name 0000001A.dtmx.
      string path = Path.Combine(dir, fileId.ToString("X8") + ".dtmx");
      File.WriteAllBytes(path, ToArray());
      return path;
    }
  }
}
