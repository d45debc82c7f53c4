/*
 * Runs a background worker thread that, once a day at a configured hour, deletes old data through
 * each aggregator domain and then the loader domain over one shared SQL connection. Start launches
 * the thread. The worker waits until the connection is up, then loops: it reconnects, sleeps until
 * the target time, truncates, and moves the target forward by whole days. Stop, or the worker
 * itself through StopBySelf, sets _inStopping under _lockThis, so only the first of them clears
 * resources. Failed cycles are counted and retried after pauses that grow longer.
 */
using System;
using System.Threading;
using System.Data.SqlClient;
using QUANOVAN.Eula.Util;

namespace QUANOVAN.SqlTags
{
  public class ExtraDataProcess
  {
    private readonly AppInfrastructureBase _infr;
    private Thread _thread;
    private bool _isStarted;
    private bool _inStopping;
    private readonly object _lockThis = new object();

    private readonly ISqlConnection _connection;
    private readonly ExtraDataProcessSettings _settings;
    /// <summary>
    /// Static, so it is shared by all instances and gives each new thread a distinct name suffix.
    /// </summary>
    private static int _runtimeNum = 0;
    /// <summary>
    /// Counts consecutive failed cycles. It is reset on Start and after each successful cycle.
    /// </summary>
    private uint _failedCount;

    public ExtraDataProcess(AppInfrastructureBase infr)
    {
      _infr = infr;

      _connection = _infr.CreateSqlConnection();

      _settings = new ExtraDataProcessSettings();
      _infr.InvokeFillSettings(_settings);

      this.IsRestartable = false;
    }

    public bool IsRestartable { get; protected set; }
    public bool IsStarted { get { return _isStarted; } }
    public bool InStopping { get { return _inStopping; } }
    public ExtraDataProcessSettings Settings { get { return _settings; } }
    public ISqlConnection Connection { get { return _connection; } }

    public void Start()
    {
      if (_isStarted)
        return;

      _inStopping = false;
      // Closes a connection left over from an earlier run and drops the old thread reference.
      ClearResources();
      _failedCount = 0;
      _thread = new Thread(StartHandler)
      {
        Name = "ExtraDataProcess" + (++_runtimeNum),
        Priority = ThreadPriority.AboveNormal
      };
      // Set before the worker runs, so a worker that ends at once leaves it false.
      _isStarted = true;
      _thread.Start();
    }

    public void Stop()
    {
      if (!_isStarted)
        return;

      lock (_lockThis)
      {
        if (_inStopping)
          return;

        _inStopping = true;
        _isStarted = false;
      }
      if (_thread != null && _thread.IsAlive)
      {
        // Gives the worker half a second to see _inStopping at one of its checks. Abort then
        // interrupts it, for example during a long sleep.
        Thread.Sleep(500);
        if (_thread.IsAlive)
          _thread.Abort();
        _thread.Join(500);
      }

      ClearResources();
      _infr.LogService.Write(MessageType.Information, OutputType.ConsoleOnly, "ExtraProcess is stopped");
    }

    private void StopBySelf(Exception exception)
    {
      lock (_lockThis)
      {
        if (_inStopping)
          return;

        _inStopping = true;
        _isStarted = false;
      }

      ClearResources();
      _infr.InvokeOnProcessStopBySelf(exception);
    }

    private void StartHandler()
    {
      try
      {
        StartHandlerCore();
      }
      finally
      {
        // Clears the flag however the worker ends, including an abort or an exception that
        // escapes.
        _isStarted = false;
      }
    }

    private void StartHandlerCore()
    {
      _infr.LogService.Write(MessageType.Information, OutputType.ConsoleOnly, "ExtraProcess is started");
      try
      {
        DoTillSqlConnected(_connection);
        DoMainLoop();
      }
      catch (ThreadAbortException)
      {
        // Cancels the automatic re-raise of the abort so the thread ends quietly. Stop does the
        // cleanup itself.
        Thread.ResetAbort();
        return;
      }
      catch (Exception exception)
      {
        StopBySelf(exception);
        return;
      }

      StopBySelf(null);
    }

    private void DoMainLoop()
    {
      DateTime calcDate = DateTime.Now;
      var endTime = new DateTime(calcDate.Year, calcDate.Month, calcDate.Day, _settings.TruncateStartHour, 0, 0);
      // Example with TruncateStartHour 3: at 03:30 the target stays today at 03:00, so the first
      // cycle runs at once. At 05:00 it is 120 minutes late and moves to tomorrow at 03:00.
      if (calcDate > endTime && calcDate.Subtract(endTime).TotalMinutes > 60)
        endTime = endTime.AddDays(1);

      TimeSpan sleepTime;
      while (true)
      {
        try
        {
          if (_inStopping)
            break;

          DoTillSqlConnected(_connection);
          if (_inStopping)
            break;

          sleepTime = endTime.Subtract(DateTime.Now);
          if (sleepTime.Ticks > 0)
            Thread.Sleep(sleepTime);

          DoMainCycle();
          if (_inStopping)
            return;

          // A loop rather than a single step, so a cycle that overran by days still ends with the
          // target in the future.
          while (endTime < DateTime.Now)
            endTime = endTime.AddDays(1);

          _failedCount = 0;
        }
        catch (ThreadAbortException)
        {
          // Rethrown so the abort reaches StartHandlerCore instead of counting as a failure.
          throw;
        }
        catch (Exception exception)
        {
          try
          {
            // The first failure is logged and retried at once. The tenth stops a restartable
            // process. Up to 30 failures wait 1 second each, later ones wait 10 seconds. Because
            // the target time was not advanced, every retry reruns the cycle without sleeping.
            _failedCount++;
            if (_failedCount == 1)
            { _infr.LogService.Write(MessageType.Error, OutputType.ConsoleAndFile, ExceptionFns.ParseException(exception, true)); continue; }
            if (IsRestartable && _failedCount == 10)
            { StopBySelf(exception); return; }
            else if (_failedCount <= 30)
            { Thread.Sleep(new TimeSpan(0, 0, 0, 1)); continue; }

            _infr.LogService.Write(MessageType.Information, OutputType.ConsoleOnly, "Sleep 10 seconds (ERROR)");
            Thread.Sleep(new TimeSpan(0, 0, 0, 10)); continue;
          }
          catch (Exception)
          {
            // If logging or sleeping itself throws, a restartable process stops. Otherwise the
            // loop carries on.
            if (IsRestartable) { StopBySelf(exception); return; }
          }
        }
      }
    }

    private void DoMainCycle()
    {
      foreach (AggregatorDomain domain in _infr.AggregatorDomains)
        domain.TruncateOldData(_connection.Connection);

      _infr.LoaderDomain.TruncateOldData(_connection.Connection);
    }

    private void DoTillSqlConnected(ISqlConnection connection)
    {
      int errorCount = 0;
      while (true)
      {
        if (_inStopping)
          return;

        try
        {
          connection.EnsureConnected();
        }
        catch (ConnectException exp)
        {
          errorCount += 1;
          // A failure that reconnecting cannot fix is passed up, which ends the worker through
          // StopBySelf.
          if (!exp.AutoConnectionPossible)
            throw;

          // The first error is logged and retried at once. Later ones wait 5 seconds between
          // attempts.
          if (errorCount == 1)
          { _infr.LogService.Write(MessageType.Error, OutputType.ConsoleAndFile, ExceptionFns.ParseException(exp, false)); continue; }

          if (_inStopping)
            return;

          _infr.LogService.Write(MessageType.Information, OutputType.ConsoleOnly, "Sleep 5 sec (SQL ERROR)");
          Thread.Sleep(5000);
          continue;
        }
        break;
      }
    }

    public void Dispose()
    {
      ClearResources();
    }

    private void ClearResources()
    {
      if (_connection != null)
      {
        _connection.CloseConnection();
      }
      _thread = null;
    }
  }
}
