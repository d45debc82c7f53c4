/*
 * Routes log messages to the console, a monthly text file and the Windows event log. The public
 * Write overloads drop debug messages unless debug mode is on, and drop messages whose verbosity
 * is above VerbosityMax. Parse maps OutputType to destination flags, then WriteCore writes under
 * one static lock shared by all instances. Console output is left to subclasses through
 * WriteToConsole and WriteEmptyLineToConsoleCore, which do nothing here. The event log and LogFile
 * are created on first use, and OnDisposing releases the event log.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;

namespace QUANOVAN.SqlTags {
  /// <summary>
  /// Wrapper for logging
  /// </summary>
  public class LogServiceBase : ILogService, IOnDisposing {
    /// <summary>
    /// Static, so writes from every instance are serialized, including those to the shared file and
    /// event log.
    /// </summary>
    protected static readonly object LockThis = new object();

    private int _verbosityMax;
    private bool _debugMode;

    private bool _writeToFileEnabled = true;
    private readonly StringBuilder _sb = new StringBuilder();

    private EventLog _eventLog;
    private LogFile _logFile;

    /// <summary>
    /// Only the setter takes the lock; reads are not locked.
    /// </summary>
    public int VerbosityMax {
      get {
        return _verbosityMax;
      }
      set {
        lock (LockThis) {
          _verbosityMax = value;
        }
      }
    }

    public bool IsDebugMode {
      get {
        return _debugMode;
      }
      set {
        lock (LockThis) {
          _debugMode = value;
        }
      }
    }

    /// <summary>
    /// Set without the lock and checked by TryWriteToFile on every file write.
    /// </summary>
    public bool WriteToFileEnabled {
      get { return _writeToFileEnabled; }
      set {
        _writeToFileEnabled = value;
      }
    }

    private bool _writeToConsoleEnabled = true;
    public bool WriteToConsoleEnabled { get { return _writeToConsoleEnabled; } }


    /// <summary>
    /// Определяет режим вывода
    /// </summary>
    /// <param name="outputType"></param>
    /// <param name="toConsoleOnly"></param>
    /// <param name="toFile"></param>
    /// <param name="toEventLog"></param>
    protected virtual void Parse(OutputType outputType, out bool toConsoleOnly, out bool toFile, out bool toEventLog) {
      // No case sets a console flag, because WriteCore calls WriteToConsole whenever console
      // output is enabled; toConsoleOnly is only passed on to it. ConsoleAndFile and ToFileOnly
      // give identical flags, and an unlisted value leaves all three false.
      toConsoleOnly = false;
      toFile = false;
      toEventLog = false;
      switch (outputType) {
        case OutputType.ConsoleOnly:
          toConsoleOnly = true;
          break;
        case OutputType.ConsoleAndFile:
        case OutputType.ToFileOnly:
          toFile = true;
          break;
        case OutputType.Default:
          // Console, file and event log.
          toFile = true;
          toEventLog = true;
          break;
        default:
          break;
      }
    }

    #region ILogService Members

    public void DisableWriteToConsole() {
      lock (LockThis) {
        _writeToConsoleEnabled = false;
      }
    }

    public void EnableWriteToConsole() {
      lock (LockThis) {
        _writeToConsoleEnabled = true;
      }
    }

    /// <summary>
    /// Dropped messages return before Parse runs. WriteCore repeats the same checks under the lock,
    /// since debug mode and verbosity can change between the two checks.
    /// </summary>
    public void Write(MessageType messageType, OutputType outputType, string pValue, IList<string> extraLines = null, bool debug = false, int verbosity = 0) {
      if (debug && !_debugMode) {
        return;
      }
      if (verbosity > _verbosityMax) {
        return;
      }
      bool toConsoleOnly, toFile, toEventLog;
      Parse(outputType, out toConsoleOnly, out toFile, out toEventLog);

      WriteCore(Cast(messageType), toConsoleOnly, toFile, toEventLog, pValue, extraLines, debug, verbosity);
    }

    /// <summary>
    /// Checks debug mode, verbosity and the console switch under the lock, then leaves the output
    /// to the subclass.
    /// </summary>
    public void WriteEmptyLineToConsole(bool debug = false, int verbosity = 0) {
      lock (LockThis) {
        if (debug && !_debugMode) {
          return;
        }
        if (verbosity > _verbosityMax) {
          return;
        }
        if (!_writeToConsoleEnabled) {
          return;
        }

        WriteEmptyLineToConsoleCore();
      }
    }
    protected virtual void WriteEmptyLineToConsoleCore() { }

    /// <summary>
    /// Error and Warning map across directly; every other MessageType becomes Information.
    /// </summary>
    private static EventLogEntryType Cast(MessageType messageType) {
      switch (messageType) {
        case MessageType.Error:
          return EventLogEntryType.Error;
        case MessageType.Warning:
          return EventLogEntryType.Warning;
        default:
          return EventLogEntryType.Information;
      }
    }

    /// <summary>
    /// Write line
    /// </summary>
    /// <param name="messageType"></param>
    /// <param name="outputType"></param>
    /// <param name="pValue"></param>
    /// <param name="extraLines"></param>
    /// <param name="debug"></param>
    /// <param name="verbosity"></param>
    public void Write(EventLogEntryType messageType, OutputType outputType, string pValue, IList<string> extraLines = null, bool debug = false, int verbosity = 0) {
      if (debug && !_debugMode) {
        return;
      }
      if (verbosity > _verbosityMax) {
        return;
      }

      bool toConsoleOnly, toFile, toEventLog;
      Parse(outputType, out toConsoleOnly, out toFile, out toEventLog);

      WriteCore(messageType, toConsoleOnly, toFile, toEventLog, pValue, extraLines, debug, verbosity);
    }

    /// <summary>
    /// The message-only overloads differ in routing: Write without an OutputType goes to
    /// ConsoleOnly, while WriteError and WriteWarning without one use Default and so also reach the
    /// file and the event log.
    /// </summary>
    public void Write(OutputType outputType, string pValue, IList<string> extraLines) {
      Write(EventLogEntryType.Information, outputType, pValue, extraLines);
    }

    public void Write(string pValue, IList<string> extraLines) {
      Write(EventLogEntryType.Information, OutputType.ConsoleOnly, pValue, extraLines);
    }

    public void WriteError(OutputType outputType, string pValue, IList<string> extraLines) {
      Write(EventLogEntryType.Error, outputType, pValue, extraLines);
    }

    public void WriteError(string pValue, IList<string> extraLines) {
      Write(EventLogEntryType.Error, OutputType.Default, pValue, extraLines);
    }

    public void WriteWarning(OutputType outputType, string pValue, IList<string> extraLines) {
      Write(EventLogEntryType.Warning, outputType, pValue, extraLines);
    }

    public void WriteWarning(string pValue, IList<string> extraLines) {
      Write(EventLogEntryType.Warning, OutputType.Default, pValue, extraLines);
    }
    #endregion

    /// <summary>
    /// Write to console/ eventlog/ file
    /// </summary>
    /// <param name="messageType"></param>
    /// <param name="toConsoleOnly"></param>
    /// <param name="toFile"></param>
    /// <param name="toEventLog"></param>
    /// <param name="pValue"></param>
    /// <param name="extraLines"></param>
    /// <param name="debug"></param>
    /// <param name="verbosity"></param>
    protected virtual void WriteCore(EventLogEntryType messageType, bool toConsoleOnly, bool toFile, bool toEventLog, string pValue, IList<string> extraLines, bool debug, int verbosity) {
      lock (LockThis) {
        if (debug && !_debugMode) {
          return;
        }
        if (verbosity > _verbosityMax) {
          return;
        }

        // wasHandled starts as toConsoleOnly; the base WriteToConsole ignores it.
        if (_writeToConsoleEnabled) {
          var wasHandled = toConsoleOnly;
          WriteToConsole(debug, messageType, toConsoleOnly, pValue, extraLines, ref wasHandled);
        }

        if (toEventLog) {
          if (_eventLog == null) {
            // Created on the first event-log write. Its source name is the process name from app
            // settings.
            _eventLog = new EventLog { Source = AppInfrastructureBase.Instance.AppSettings.ProcessName };
          }
          // Extra lines are joined into a single event entry below the message. _sb is a reused
          // buffer that is only touched inside the lock.
          if (extraLines != null && extraLines.Count > 0) {
            _sb.Length = 0;
            if (pValue != null) _sb.AppendLine(pValue);
            foreach (var t in extraLines) _sb.AppendLine(t);
            pValue = _sb.ToString();
            _sb.Length = 0;
          }

          _eventLog.WriteEntry(pValue, messageType);
        }

        // A VerbosityMax of 10 or more sends every message to the file, ConsoleOnly ones included.
        if (toFile || _verbosityMax >= 10) TryWriteToFile(pValue, extraLines);
      }

    }

    /// <summary>
    /// Standard implementation writes nothing to the console
    /// </summary>
    /// <param name="debug"></param>
    /// <param name="messageType"></param>
    /// <param name="toConsoleOnly"></param>
    /// <param name="pValue"></param>
    /// <param name="extraLines"></param>
    /// <param name="handled"></param>
    protected virtual void WriteToConsole(bool debug, EventLogEntryType messageType, bool toConsoleOnly, string pValue, IList<string> extraLines, ref bool handled) {
    }

    /// <summary>
    /// After a failed write it recreates the directory, logs the error and retries once. An
    /// exception from the retry reaches the caller.
    /// </summary>
    protected void TryWriteToFile(string line, IList<string> extraLines) {
      if (!_writeToFileEnabled) {
        return;
      }
      // Created lazily, and the directory is ensured once at creation.
      if (_logFile == null) {
        _logFile = new LogFile();
        _logFile.EnsureDirectory();
      }

      try {
        _logFile.WriteLine(line, extraLines);
      }
      catch (Exception e) {
        _logFile.EnsureDirectory();
        _logFile.WriteLine(e.Message, null);
        _logFile.WriteLine(line, extraLines);
      }
    }

    #region IOnDisposing implementation

    /// <summary>
    /// Any later event-log write creates a new EventLog through the lazy check in WriteCore.
    /// </summary>
    public void OnDisposing() {
      lock (LockThis) {
        if (_eventLog != null) {
          _eventLog.Dispose();
          _eventLog = null;
        }
      }
    }
    #endregion
  }
}
