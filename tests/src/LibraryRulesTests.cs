/*
 * Unit tests for library pieces the loader uses: settings parsing, time-unit parsing and span
 * checks, record decoding from .dtmx files, XML helpers and the log service. TestSettings adds a
 * way to load settings from an XML string instead of a file. RecordDecodingTests gives each test
 * its own temporary folder with an InFilesService over it and deletes the folder in Dispose.
 * ReadAll copies every record out because ReadNextRecord refills a single InFileRecord.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using QUANOVAN.Eula.Util.Xml;
using QUANOVAN.SqlTags;
using Xunit;

namespace TagsToSql.Tests {
  public class SettingsTests {
    class TestSettings : AppSettings {
      public TestSettings(AppType type) : base(type) { }
      public void LoadXml(string xml) { var doc = new XmlDocument(); doc.LoadXml(xml); Load(doc); }
    }

    /// <summary>
    /// configId='2' selects the second config in both tmServer and targetDb. The alias 'ts' is in
    /// lower case and must still match the TS depth.
    /// </summary>
    const string Xml = @"<root><debugMode>1</debugMode>
<tmServer configId='2'><config id='1' server='a' pipe='p1'/><config id='2' server='b' pipe='p2'/></tmServer>
<targetDb configId='2'><config id='1'><connection>one</connection></config><config id='2'><connection>two</connection></config></targetDb>
<sections><tagsToSql isDummyFiles='1'><inFilesPath>{BIN}\In</inFilesPath>
<dbAutoTruncate enabled='1' startHour='25'><table alias='TI' depthInDays='7'/><table alias='ts' depthInDays='3'/></dbAutoTruncate>
</tagsToSql></sections></root>";

    [Fact]
    public void LoadPicksConfigsAndSectionValues() {
      var s = new TestSettings(AppType.ConsoleApp);
      s.LoadXml(Xml);
      Assert.Equal("two", s.ConnectionString);
      Assert.Equal("b", s.TmcServerName);
      Assert.Equal("p2", s.TmcPipeName);
      Assert.True(s.DebugMode);
      Assert.True(s.IsDummyFiles);
      Assert.Equal(1000, s.BulkRowCount);  // debug mode default
      Assert.Equal(AppSettings.DefaultDirectoryScanPeriodInSeconds, s.DirectoryScanPeriodInSeconds);
      Assert.EndsWith("In", s.InFilesPath);
      Assert.True(s.IsDbAutoTruncate);
      Assert.Equal(0, s.TruncateStartHour);  // 25 is out of range
      Assert.Equal(7, s.TruncateTiDepthInDays);
      Assert.Equal(3, s.TruncateTsDepthInDays);
    }

    [Fact]
    public void TaskKeepsItsPipeAndMissingDbConfigFails() {
      var s = (TestSettings)new TestSettings(AppType.TmsTask);
      // Setup4TmsTask runs before loading, and the server and pipe it sets must survive the XML,
      // which names b and p2.
      s.Setup4TmsTask("PIPE9");
      s.LoadXml(Xml);
      Assert.Equal(".", s.TmcServerName);
      Assert.Equal("PIPE9", s.TmcPipeName);
      var bad = new TestSettings(AppType.ConsoleApp);
      // A configId with no matching config, and a document without the expected nodes, must both
      // throw.
      Assert.Throws<Exception>(() => bad.LoadXml("<root><targetDb configId='5'><config id='1'/></targetDb></root>"));
      Assert.Throws<Exception>(() => bad.LoadXml("<other/>"));
    }
  }

  public class TimeUnitTests {
    /// <summary>
    /// Parsing trims the text and ignores case; it accepts plural and one-letter forms such as
    /// "months" and "h", while "days" and null give Unknown.
    /// </summary>
    [Theory]
    [InlineData("sec", TimeUnit.Sec)]
    [InlineData(" Minutes ", TimeUnit.Min)]
    [InlineData("months", TimeUnit.Month)]
    [InlineData("h", TimeUnit.Hour)]
    [InlineData("days", TimeUnit.Unknown)]
    [InlineData(null, TimeUnit.Unknown)]
    public void DeserializeTimeUnit(string text, TimeUnit unit) {
      Assert.Equal(unit, Utils.DeserializeTimeUnit(text));
    }

    /// <summary>
    /// 60 s lifts to 1 min, 60 min to 1 h, and 24 h to 1 day; 120 min stays in minutes, and 2 h is
    /// refused. The unit is checked even when initialization fails.
    /// </summary>
    [Theory]
    [InlineData(TimeUnit.Sec, 60, true, TimeUnit.Min, 60)]
    [InlineData(TimeUnit.Min, 60, true, TimeUnit.Hour, 3600)]
    [InlineData(TimeUnit.Hour, 24, true, TimeUnit.Day, 86400)]
    [InlineData(TimeUnit.Min, 120, true, TimeUnit.Min, 7200)]
    [InlineData(TimeUnit.Hour, 2, false, TimeUnit.Hour, 0)]
    [InlineData(TimeUnit.Month, 1, true, TimeUnit.Month, 30 * 86400)]
    [InlineData(TimeUnit.Unknown, 1, false, TimeUnit.Unknown, 0)]
    public void TryInitializeLiftsAndChecksSpans(TimeUnit unit, int value, bool ok, TimeUnit unit2, int seconds) {
      var s = new AggrSettings { SpanUnit = unit, SpanValue = value };
      Assert.Equal(ok, s.TryInitialize());
      Assert.Equal(unit2, s.SpanUnit);
      if (ok) Assert.Equal(TimeSpan.FromSeconds(seconds), s.Span);
    }
  }

  public class RecordDecodingTests : IDisposable {
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "dtmx" + Guid.NewGuid().ToString("N"));
    readonly InFilesService _files;

    public RecordDecodingTests() {
      // File logging is turned off so that decoding tests leave no log files behind.
      var infr = new AppInfrastructureBase { LogService = new LogServiceBase { WriteToFileEnabled = false } };
      _files = new InFilesService(infr) { DirFullName = _dir };
      _files.Initialize();
    }

    public void Dispose() { _files.OnDisposing(); Directory.Delete(_dir, true); }

    List<InFileRecord> ReadAll() {
      var list = new List<InFileRecord>();
      Assert.True(_files.TrySelectNextFile());
      _files.BeginRead();
      var r = new InFileRecord();
      // Each record is copied into a new object, because r is reused on every call.
      while (_files.ReadNextRecord(r))
        list.Add(new InFileRecord { RecordType = r.RecordType, Dt = r.Dt, Ch = r.Ch, RTU = r.RTU, Point = r.Point, Flags = r.Flags, FlagsHi = r.FlagsHi, TsValue = r.TsValue, S2 = r.S2, TiValue = r.TiValue });
      _files.EndRead();
      return list;
    }

    [Fact]
    public void DecodesEachTypeAndSkipsBadChecksums() {
      // The 890 ms checks that milliseconds survive the round trip through the file.
      var dt = new DateTime(2026, 3, 4, 5, 6, 7, 890);
      new Dtmx()
        .Status(Dtmx.Tma(1, 2, 10), dt, 0x00030001, 1, 7)
        .Analog(Dtmx.Tma(1, 2, 11), dt, 0, 99f, badChecksum: true)
        .Analog(Dtmx.Tma(3, 4, 500), dt, 1, 12.5f)
        .Analog(Dtmx.Tma(3, 4, 501), dt, 0, 42f, type: 3)
        .Record(9, new byte[] { 1, 2, 3 })
        .Record(2, new byte[] { 1, 2, 3 })
        .Save(_dir, 0x1A);
      var list = ReadAll();
      // Three of six records survive: the bad checksum, the unknown type 9, and the 3-byte type-2
      // payload are all skipped.
      Assert.Equal(3, list.Count);
      Assert.Equal(InFileRecordType.Status, list[0].RecordType);
      Assert.Equal(dt, list[0].Dt);
      // Flags 0x00030001 splits into Flags 1, from the low 16 bits, and FlagsHi 3, from the high
      // 16 bits.
      Assert.Equal(new object[] { (byte)1, (byte)2, (ushort)10, (ushort)1, (ushort)3, (byte)1, (ushort)7 },
        new object[] { list[0].Ch, list[0].RTU, list[0].Point, list[0].Flags, list[0].FlagsHi, list[0].TsValue, list[0].S2 });
      Assert.Equal(InFileRecordType.Analog, list[1].RecordType);
      Assert.Equal(500, list[1].Point);
      Assert.Equal(12.5f, list[1].TiValue);
      Assert.Equal(InFileRecordType.Accum, list[2].RecordType);
      Assert.Equal(42f, list[2].TiValue);
    }

    [Fact]
    public void TruncatedRecordEndsTheFileAndLowestIdComesFirst() {
      var dt = new DateTime(2026, 1, 1);
      var bytes = new Dtmx().Analog(Dtmx.Tma(1, 1, 1), dt, 0, 1f).Analog(Dtmx.Tma(1, 1, 2), dt, 0, 2f).ToArray();
      Directory.CreateDirectory(_dir);
      File.WriteAllBytes(Path.Combine(_dir, "00000010.dtmx"), new byte[0]);
      // The last three bytes are cut off, so the second record is incomplete; the files with ids
      // 0x10 and 0x0F are both valid ids, and the name that is not hex is ignored.
      File.WriteAllBytes(Path.Combine(_dir, "0000000F.dtmx"), bytes.AsSpanPrefix(bytes.Length - 3));
      File.WriteAllBytes(Path.Combine(_dir, "notHex.dtmx"), bytes);
      var list = ReadAll();
      Assert.Equal(0xFUL, _files.FileId);
      Assert.Single(list);
      Assert.Equal(1, list[0].Point);
    }
  }

  public class XmlFnsTests {
    [Fact]
    public void LookupsStayUnderTheGivenParentAndWideNumbersKeepTheirValue() {
      var doc = new XmlDocument();
      doc.LoadXml("<root><a><v value='1'/><field name='f'/></a><b/></root>");
      XmlNode a = doc.SelectSingleNode("/root/a"), b = doc.SelectSingleNode("/root/b");
      Assert.Null(XmlFns.ReadValue(doc, b, "v"));
      XmlFns.WriteValue(doc, b, "v", "2");
      Assert.Equal("1", XmlFns.ReadValue(doc, a, "v"));
      Assert.Equal("2", XmlFns.ReadValue(doc, b, "v"));
      // A field named f exists under a, but a new one is created under b, which leaves two field
      // nodes.
      Assert.Same(b, XmlFns.CreateOrGetFieldNodeByName(doc, "f", b).ParentNode);
      Assert.Equal(2, doc.SelectNodes("//field").Count);

      doc.LoadXml("<n long='5000000000' dec='1.25'/>");
      // 5000000000 does not fit in an int, so it checks that the long read keeps the full value.
      Assert.Equal(5000000000L, doc.DocumentElement.ReadAttribute<long>("long"));
      Assert.Equal(1.25m, doc.DocumentElement.ReadAttribute<decimal>("dec"));
    }
  }

  public class LogTests {
    [Fact]
    public void DefaultOutputReachesTheFileAlsoAfterItsFolderIsGone() {
      new AppInfrastructureBase { AppSettings = new AppSettings(AppType.ConsoleApp) { ProcessName = "tagsToSqlTests" } };
      var log = new LogServiceBase();
      string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
      log.WriteError("first error", null);
      // Deleting the folder between the two writes checks that the second write recreates it.
      Directory.Delete(dir, true);
      log.WriteWarning("second warning", new[] { "extra line" });
      string text = File.ReadAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMM") + ".txt"), System.Text.Encoding.GetEncoding(1251));
      Assert.Contains("second warning", text);
      Assert.Contains("extra line", text);
    }
  }

  static class ArrayExtensions {
    /// <summary>
    /// Returns a new array holding the first n bytes; an n larger than the array makes Array.Copy
    /// throw.
    /// </summary>
    public static byte[] AsSpanPrefix(this byte[] a, int n) { var r = new byte[n]; Array.Copy(a, r, n); return r; }
  }
}
