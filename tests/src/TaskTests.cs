/*
 * Runs the two task programs as child processes started the way the process monitor starts them,
 * with a pipe name as the only argument, and checks their console output and, for the loader, its
 * database. A test creates a ProgramRun, waits for text in its output, then stops it either by
 * sending "stop" or by closing its input, and asserts the exit and the shutdown messages.
 */
using System.IO;
using Xunit;

namespace TagsToSql.Tests {
  /// <summary>
  /// The two tasks started as the process monitor starts them: `mono exe PIPE`.
  /// </summary>
  public class TaskTests {
    [Fact]
    public void TestTaskRegistersPrintsAndStops() {
      using (var run = new ProgramRun("testTask", "testTask.exe", null, args: "PIPE1")) {
        run.WaitFor("registered on pipe PIPE1");
        run.WaitFor("Задача запущена");
        // Only the e_printf line is awaited, with a longer wait of 20, so the d_printf and
        // m_printf lines must already be in the output by the time it appears.
        run.WaitFor("TEST e_printf XXX", 20);
        Assert.Contains("TEST d_printf XXX", run.Output);
        Assert.Contains("TEST m_printf XXX", run.Output);
        // The task must stop on the "stop" command within 10 and then report both its own stop
        // message and SSM_STOPPED.
        run.Send("stop");
        Assert.True(run.WaitForExit(10), run.Output);
        Assert.Contains("Задача остановлена", run.Output);
        Assert.Contains("SSM_STOPPED", run.Output);
      }
    }

    /// <summary>
    /// The task ends with exit code 1 and the missing argument's error, not registered.
    /// </summary>
    static void FailsWithoutAPipeName(ProgramRun run) {
      // Disposing the run that was passed in ends the process even when an assertion throws.
      using (run) {
        Assert.True(run.WaitForExit(20), run.Output);
        // The exit is awaited first, so the short wait for the exception text only searches output
        // already collected.
        run.WaitFor("IndexOutOfRangeException", 5);
        Assert.Equal(1, run.ExitCode);
        // The failure must be the index error from reading the missing argument, before any
        // registration and without a null-reference error.
        Assert.False(run.Output.Contains("registered") || run.Output.Contains("NullReferenceException"), run.Output);
      }
    }

    [Fact]
    public void WithoutAPipeNameNeitherTaskRegisters() {
      FailsWithoutAPipeName(new ProgramRun("testTask", "testTask.exe", null));
      FailsWithoutAPipeName(new ProgramRun("tagsToSqlTask", "tagsToSqlTask.exe", Env.NewDbName("none")));
    }

    [Fact]
    public void LoaderTaskLoadsFilesAndStopsItsWorkers() {
      string db = ConsoleLoaderTests.NewDb();
      using (var run = new ProgramRun("tagsToSqlTask", "tagsToSqlTask.exe", db, args: "PIPE2")) {
        run.WaitFor("registered on pipe PIPE2");
        string file = ConsoleLoaderTests.TwoMonths().Save(run.InFiles, 1);
        // LoadedBorder2 of aggregation level 5 turning into a DateTime, that is, no longer NULL,
        // is the sign that loading has finished.
        run.WaitUntil(() => Env.Scalar(db, "SELECT LoadedBorder2 FROM AggrDef WHERE Id=5") is System.DateTime);
        Assert.False(File.Exists(file));
        Assert.Equal(242, Env.Count(db, "dbo.TagsTI"));
        Assert.Equal(1, Env.Count(db, "dbo.TagsTS"));
        run.WaitFor("[TagsTI] Loaded 242 rows");
        // Closing standard input, rather than sending "stop", must also stop the task and both of
        // its worker processes.
        run.CloseInput();
        Assert.True(run.WaitForExit(30), run.Output);
        Assert.Contains("Process is stopped", run.Output);
        Assert.Contains("ExtraProcess is stopped", run.Output);
        Assert.Contains("SSM_STOPPED", run.Output);
      }
    }
  }
}
