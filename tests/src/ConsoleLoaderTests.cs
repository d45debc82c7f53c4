/*
 * Runs the tagsToSql console program end to end on a new database per test and checks the rows,
 * console output and log it produces. NewDb makes the database and its five one-unit levels, and
 * TwoMonths builds the sample input. Each test starts the program through ProgramRun, drops files
 * into its InFiles folder or edits its config, and waits on database or output conditions before
 * asserting. Programs are stopped with the exit command and must end within the 30 passed to
 * WaitForExit.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using QUANOVAN.SqlTags;
using Xunit;

namespace TagsToSql.Tests {
  /// <summary>
  /// The console loader (004) run as a user runs it, on a database made by the window's code.
  /// </summary>
  public class ConsoleLoaderTests {
    /// <summary>
    /// Every timestamp in the sample data is built from this value.
    /// </summary>
    static readonly DateTime T0 = new DateTime(2026, 1, 1);

    /// <summary>
    /// A database from "Создать / Дополнить БД" with the levels 1 sec, 1 min, 1 hour, 1 day and
    /// 1 month (ids 1 to 5) made by the window's AggrDef code.
    /// </summary>
    public static string NewDb(int? depthInDays = null) {
      string db = Env.NewDbName("load");
      Window.CreateDb(db);
      using (var c = new SqlConnection(Env.ConnectionString(db))) {
        c.Open();
        var units = new[] { TimeUnit.Sec, TimeUnit.Min, TimeUnit.Hour, TimeUnit.Day, TimeUnit.Month };
        for (int i = 0; i < units.Length; i++) {
          // Here the AggrDef row is inserted before its table is created, the reverse of the admin
          // window's add button; all five levels use the optional depth.
          AppNs.MainForm.InsertSqlRowOfAggrDef(c, i + 1, units[i], 1, depthInDays);
          AppNs.MainForm.CreateSqlTableOfAggr(c, i + 1);
        }
      }
      return db;
    }

    /// <summary>
    /// Analog values k at T0 + k * 6 h for k = 0..240, an accumulator, a status record and one
    /// analog record with a bad checksum.
    /// </summary>
    public static Dtmx TwoMonths() {
      // Point 10 gets a status record whose flags split into Flags 1 and FlagsHi 3. The -5 analog
      // has a bad checksum and must never appear in TagsTI.
      var f = new Dtmx().Status(Dtmx.Tma(1, 2, 10), T0, 0x00030001, 1, 7).Analog(Dtmx.Tma(1, 2, 11), T0, 0, -5f, badChecksum: true);
      // k runs from 0 to 240, giving 241 values. The last one is 1440 h (60 days) after T0, that
      // is 2026-03-02 00:00.
      for (int k = 0; k <= 240; k++) f.Analog(Dtmx.Tma(1, 2, 11), T0.AddHours(6 * k), 0, k);
      // Record type 3 is read as an accumulator value, as the decoding tests show.
      return f.Analog(Dtmx.Tma(1, 2, 12), T0.AddHours(1), 0, 3f, type: 3);
    }

    /// <summary>
    /// Single throws unless the query returns exactly one row.
    /// </summary>
    static object[] Row(string db, string sql) { return Env.Rows(db, sql).Single(); }

    [Fact]
    public void StartLoadsFilesAggregatesAndLogs() {
      string db = NewDb();
      using (var run = new ProgramRun("tagsToSql", "tagsToSql.exe", db)) {
        // Point 13 has a reliable second whose average is 0.
        string file = TwoMonths().Analog(Dtmx.Tma(1, 2, 13), T0.AddHours(1), 0, -2f).Analog(Dtmx.Tma(1, 2, 13), T0.AddHours(1), 0, 2f).Save(run.InFiles, 1);
        // The month level's LoadedBorder2 is filled only after aggregation has reached it, so
        // waiting on it waits for the whole chain.
        run.WaitUntil(() => Env.Scalar(db, "SELECT LoadedBorder2 FROM AggrDef WHERE Id=5") is DateTime);
        // A loaded file is deleted from InFiles.
        Assert.False(File.Exists(file));
        run.WaitFor("Для получения справки нажмите <Enter>");
        Assert.Contains("Process is started", run.Output);
        Assert.Contains("ExtraProcess is started", run.Output);
        Assert.Contains("Запись забракована (chks)", run.Output);

        // 244 = 241 values of point 11, plus the accumulator of point 12, plus the two values of
        // point 13; the bad-checksum record is dropped.
        Assert.Equal(244, Env.Count(db, "dbo.TagsTI"));
        Assert.Equal(0, Env.Count(db, "dbo.TagsTI WHERE fileId <> 1 OR Value = -5"));
        Assert.Equal(new object[] { T0, T0, (byte)1, (byte)2, (short)10, (byte)1, (short)1, (short)3, (short)7, 1 },
          Row(db, "SELECT Dt, FixDt, Ch, RTU, Point, Value, Flags, FlagsHi, S2, fileId FROM dbo.TagsTS"));
        Assert.Equal(new object[] { T0.AddSeconds(5), new DateTime(2026, 3, 1, 23, 59, 55), DBNull.Value, DBNull.Value },
          Row(db, "SELECT LoadedBorder1, LoadedBorder2, LoadingFileStage, LoadingFileID FROM Settings"));

        // 1 sec holds the records inside the borders; each coarser level only whole periods.
        Assert.Equal(241, Env.Count(db, "dbo.TagsAggr1"));
        Assert.Equal(new object[] { -2f, 2f, 0f },
          Row(db, "SELECT ValueMin, ValueMax, ValueAvg FROM dbo.TagsAggr2 WHERE Point = 13"));
        // February holds k = 124 (31 days x 4) to 235 (59 x 4 - 1), so its average is (124 + 235)
        // / 2 = 179.5.
        Assert.Equal(new object[] { new DateTime(2026, 2, 1), 124f, 235f, 179.5f },
          Row(db, "SELECT Border1, ValueMin, ValueMax, ValueAvg FROM dbo.TagsAggr5 WHERE Point = 11"));
        // Only February is a whole month inside the loaded span, so the month level's borders
        // cover exactly February.
        Assert.Equal(new object[] { new DateTime(2026, 2, 1), new DateTime(2026, 3, 1) },
          Row(db, "SELECT LoadedBorder1, LoadedBorder2 FROM AggrDef WHERE Id = 5"));
        // January 2 holds k = 4 to 7, giving min 4, max 7 and average 5.5.
        Assert.Equal(new object[] { new DateTime(2026, 1, 2), 4f, 7f, 5.5f },
          Row(db, "SELECT Border1, ValueMin, ValueMax, ValueAvg FROM dbo.TagsAggr4 WHERE Point = 11 AND Border1 = '2026-01-02T00:00:00'"));

        string logFile = Path.Combine(run.Dir, "Log", DateTime.Now.ToString("yyyyMM") + ".txt");
        // The log is written in code page 1251 and named by year and month of the current date.
        string log = File.ReadAllText(logFile, System.Text.Encoding.GetEncoding(1251));
        Assert.Contains("Application is starting", log);
        Assert.Contains("[TagsTI] Loaded 244 rows", log);
        // A Log folder deleted while the loader runs is made again.
        Directory.Delete(Path.GetDirectoryName(logFile), true);
        run.Send("exit");
        Assert.True(run.WaitForExit(30), run.Output);
        // Reading the file again after exit checks that the loader recreated the deleted folder.
        Assert.Contains("Application is stopped", File.ReadAllText(logFile, System.Text.Encoding.GetEncoding(1251)));
      }
    }

    static void Exit(ProgramRun run) {
      run.Send("exit");
      Assert.True(run.WaitForExit(30), run.Output);
    }

    /// <summary>
    /// startHour is set to the current hour so that a cleanup scheduled for that hour can fall
    /// within the test run; every table gets a depth of 30 days.
    /// </summary>
    static void SetTruncate(System.Xml.XmlDocument doc, bool enabled) {
      var node = (System.Xml.XmlElement)doc.SelectSingleNode("//dbAutoTruncate");
      node.SetAttribute("enabled", enabled ? "1" : "0");
      node.SetAttribute("startHour", DateTime.Now.Hour.ToString());
      foreach (System.Xml.XmlElement table in node.SelectNodes("table")) table.SetAttribute("depthInDays", "30");
    }

    [Fact]
    public void ResumeFinishesALoadLeftAtBeginOrSqlLoaded() {
      string db = NewDb();
      using (var run = new ProgramRun("tagsToSql", "tagsToSql.exe", db)) {
        new Dtmx().Analog(Dtmx.Tma(1, 1, 1), T0, 0, 1f).Analog(Dtmx.Tma(1, 1, 2), T0, 0, 2f).Save(run.InFiles, 1);
        run.WaitUntil(() => Env.Count(db, "dbo.TagsTI") == 2);
        Exit(run);
      }
      // Left at Begin: the file's rows are deleted.
      Env.Scalar(db, "UPDATE Settings SET LoadingFileID=1, LoadingFileStage=1, LoadingFileDtMin='2026-01-01T00:00:00'");
      using (var run = new ProgramRun("tagsToSql", "tagsToSql.exe", db)) {
        run.WaitUntil(() => Env.Count(db, "dbo.TagsTI") == 0 && Env.Scalar(db, "SELECT LoadingFileStage FROM Settings") == DBNull.Value);
        run.WaitFor("[TagsTI] deleted 2 rows");
        Exit(run);
      }
      // Left at SqlLoaded: the file is deleted, not loaded again.
      Env.Scalar(db, "UPDATE Settings SET LoadingFileID=2, LoadingFileStage=2");
      // The prepare step places file 2 in InFiles before start, so the loader finds the very file
      // the stage-2 state refers to.
      using (var run = new ProgramRun("tagsToSql", "tagsToSql.exe", db, prepare: dir => new Dtmx().Analog(Dtmx.Tma(1, 1, 1), T0, 0, 1f).Save(Path.Combine(dir, "InFiles"), 2))) {
        run.WaitUntil(() => !File.Exists(Path.Combine(run.InFiles, "00000002.dtmx")) && Env.Scalar(db, "SELECT LoadingFileStage FROM Settings") == DBNull.Value);
        Assert.Equal(0, Env.Count(db, "dbo.TagsTI"));
        Exit(run);
      }
    }

    [Fact]
    public void TruncateDeletesRowsOlderThanTheirDepth() {
      // A depth of 30 days goes into every AggrDef row, so the old sample rows exceed it while
      // records stamped now do not.
      string db = NewDb(30);
      DateTime now = DateTime.Now;
      using (var run = new ProgramRun("tagsToSql", "tagsToSql.exe", db, doc => SetTruncate(doc, false))) {
        TwoMonths().Save(run.InFiles, 1);
        new Dtmx().Status(Dtmx.Tma(1, 1, 1), now, 0, 1, 0).Analog(Dtmx.Tma(1, 1, 1), now, 0, 1f).Save(run.InFiles, 2);
        // 243 = 241 + 1 accumulator from TwoMonths + 1 analog stamped now.
        run.WaitUntil(() => Env.Count(db, "dbo.TagsTI") == 243 && Env.Scalar(db, "SELECT LoadedBorder2 FROM AggrDef WHERE Id=5") is DateTime);
        // With truncation disabled the extra process does not start.
        Assert.DoesNotContain("ExtraProcess is started", run.Output);
        Exit(run);
      }
      Assert.Equal(4, Env.Count(db, "dbo.TagsAggr4 WHERE Border1 < '2026-01-06T00:00:00'"));
      using (var run = new ProgramRun("tagsToSql", "tagsToSql.exe", db, doc => SetTruncate(doc, true))) {
        run.WaitFor("dbo.TagsTS truncated 1 rows");
        Assert.Contains("dbo.TagsAggr4 truncated", run.Output);
        // 242 of the 243 TI rows are old; only the row stamped now survives, and likewise one of
        // the two status rows.
        Assert.Contains("dbo.TagsTI truncated 242 rows", run.Output);
        Assert.Equal(1, Env.Count(db, "dbo.TagsTI"));
        Assert.Equal(1, Env.Count(db, "dbo.TagsTS"));
        Assert.Equal(0, Env.Count(db, "dbo.TagsAggr4"));
        Exit(run);
      }
    }

    [Fact]
    public void DummyFilesYieldGeneratedAnalogRecords() {
      string db = NewDb();
      // The file written by the prepare step has no records; with isDummyFiles set, the loader
      // generates 1000 analog records from it.
      using (var run = new ProgramRun("tagsToSql", "tagsToSql.exe", db, doc => ((System.Xml.XmlElement)doc.SelectSingleNode("//tagsToSql")).SetAttribute("isDummyFiles", "1"),
                                      prepare: dir => new Dtmx().Save(Path.Combine(dir, "InFiles"), 1))) {
        run.WaitUntil(() => Env.Count(db, "dbo.TagsTI") == 1000 && !File.Exists(Path.Combine(run.InFiles, "00000001.dtmx")));
        Assert.Equal(0, Env.Count(db, "dbo.TagsTS"));
        // The generated records spread over 1000 points, 5 channels and 20 RTUs.
        Assert.Equal(new object[] { 1000, 5, 20 }, Row(db, "SELECT COUNT(DISTINCT Point), COUNT(DISTINCT Ch), COUNT(DISTINCT RTU) FROM dbo.TagsTI"));
        Exit(run);
      }
    }

    [Fact]
    public void CommandsShowAndChangeTheTrace() {
      string db = NewDb();
      using (var run = new ProgramRun("tagsToSql", "tagsToSql.exe", db)) {
        run.WaitFor("Для получения справки нажмите <Enter>");
        run.Send("");
        run.WaitFor("trace off \t\t Disable output to console");
        Assert.Contains("  trace \t=ON", run.Output);
        Assert.Contains("  trace \t=Min", run.Output);
        run.Send("trace off");
        // Mixed case and a trailing space must still be accepted as trace max.
        run.Send("Trace MAX ");
        run.Send("help");
        run.WaitFor("  trace \t=Max");
        Assert.Contains("  trace \t=OFF", run.Output);
        // The test requires the lines Flags and FlagsHi to follow the input 123.
        run.Send("123");
        run.WaitUntil(() => run.Lines.Contains("Flags") && run.Lines.Contains("FlagsHi"));
        run.Send("trace on");
        run.Send("help");
        // Two ON lines are required: one from the first help and one from this help after trace
        // on.
        run.WaitUntil(() => run.Lines.Count(l => l == "  trace \t=ON") == 2);
        Exit(run);
      }
    }
  }
}
