/*
 * Appends timestamped lines to a monthly text file in a Log folder under the application base
 * directory, encoded in code page 1251.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace QUANOVAN.SqlTags {
  /// <summary>
  /// Wrapper around file where we will log
  /// </summary>
  public class LogFile {
    private readonly string _dirFullName;

    public LogFile() {
      _dirFullName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
    }

    public void EnsureDirectory() {
      Directory.CreateDirectory(_dirFullName);
    }

    public void WriteLine(string message, IList<string> extraLines) {
      var now = DateTime.Now;
      // The name is the four-digit year plus the two-digit month, so each month gets a new file.
      // Extra lines are appended one call each, without a timestamp.
      var pathFilename = string.Format("{0}\\{1:0000}{2:00}.txt", _dirFullName, now.Year, now.Month);
      File.AppendAllText(pathFilename, string.Format("{0} {1}\r\n", DateTime.Now, message), Encoding.GetEncoding(1251));
      if (extraLines != null && extraLines.Count > 0) {
        foreach (var s in extraLines) File.AppendAllText(pathFilename, string.Format("{0}\r\n", s), Encoding.GetEncoding(1251));
      }
    }
  }
}
