using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;

namespace TagsToSql.Tests {
  /// <summary>
  /// One of the programs started as a user starts it: its build output copied to a folder of its
  /// own with an _AF.xml for the test's database, run under mono with MONO_IOMAP=all, its
  /// standard input and output in the test's hands.
  /// </summary>
  public class ProgramRun : IDisposable {
    readonly Process _process;
    readonly List<string> _lines = new List<string>();
    public readonly string Dir;

    public ProgramRun(string project, string exe, string db, Action<XmlDocument> edit = null, string args = "", Action<string> prepare = null) {
      Dir = Path.Combine(Path.GetTempPath(), "run" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Dir);
      foreach (var f in Directory.GetFiles(Path.Combine(Env.Root, project, "bin", "Debug", "net48")))
        File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
      if (db != null) Env.WriteSettings(Dir, db, edit);
      if (prepare != null) prepare(Dir);
      var psi = new ProcessStartInfo("mono", exe + " " + args) {
        WorkingDirectory = Dir, UseShellExecute = false,
        RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
      };
      psi.EnvironmentVariables["MONO_IOMAP"] = "all";
      psi.EnvironmentVariables["LANG"] = "C.UTF-8";
      _process = new Process { StartInfo = psi };
      _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
      _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
      _process.Start();
      _process.BeginOutputReadLine();
      _process.BeginErrorReadLine();
    }

    public string InFiles { get { return Path.Combine(Dir, "InFiles"); } }

    public List<string> Lines { get { lock (_lines) return _lines.ToList(); } }

    public string Output { get { return string.Join("\n", Lines); } }

    public void Send(string line) { _process.StandardInput.WriteLine(line); _process.StandardInput.Flush(); }

    public void CloseInput() { _process.StandardInput.Close(); }

    /// <summary>
    /// Waits until the condition holds; fails with the program's output when it doesn't in time.
    /// </summary>
    public void WaitUntil(Func<bool> condition, int seconds = 60) {
      var end = DateTime.Now.AddSeconds(seconds);
      while (!condition()) {
        if (DateTime.Now > end) throw new TimeoutException("Program output:\n" + Output);
        Thread.Sleep(200);
      }
    }

    public void WaitFor(string text, int seconds = 60) { WaitUntil(() => Output.Contains(text), seconds); }

    public bool WaitForExit(int seconds) { return _process.WaitForExit(seconds * 1000); }

    public int ExitCode { get { return _process.ExitCode; } }

    public void Dispose() {
      if (!_process.HasExited) { _process.Kill(); _process.WaitForExit(); }
      try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
  }
}
