/*
 * Runs a background worker thread that keeps an SQL connection open and repeatedly executes a list
 * of tasks built from the infrastructure's loader and aggregator domains. Start launches the
 * thread. The thread first waits for a connection, then loops: it reconnects if needed, runs every
 * task in one cycle, and sleeps when no task asks for more work. Stop and StopBySelf share the
 * _isStarted and _inStopping flags under _lockThis, so only the first of them does the shutdown
 * work. ClearResources closes the connection whenever the process starts or stops.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using QUANOVAN.Eula.Util;

namespace QUANOVAN.SqlTags
{
    public class DataProcess
    {
        /// <summary>
        /// Shared by all instances and incremented on each Start, so successive worker threads get
        /// distinct names such as DataProcess1 and DataProcess2.
        /// </summary>
        private static int _runtimeNum;
        private readonly AppInfrastructureBase _infr;
        private Thread _thread;
        private bool _isStarted;
        private bool _inStopping;
        private readonly object _lockThis = new object();

        private readonly ISqlConnection _connection;

        private readonly DataProcessSettings _settings;

        /// <summary>
        /// Counts consecutive failed main cycles and is reset to zero after each successful cycle;
        /// DoMainLoop uses it to choose between logging, short sleeps, long sleeps and stopping.
        /// </summary>
        private uint _failedCount;



        private readonly List<ITask> _tasks;

        public DataProcess(AppInfrastructureBase infr)
        {
            _infr = infr;

            _connection = _infr.SqlConnection;

            _settings = new DataProcessSettings();
            // Settings are prepared and filled by the infrastructure before anything else reads
            // them.
            _settings.InitializeLogNextTime();

            _infr.InvokeFillSettings(_settings);

            // Both loader targets receive this instance before any task is created, so tasks built
            // below can rely on them being wired up.
            _infr.LoaderTargetTi.AssignDataProcess(this);
            _infr.LoaderTargetTs.AssignDataProcess(this);

            // task is a class that combine config and log for one specific operation type

            _tasks = new List<ITask>
                     {
                         _infr.LoaderDomain.CreateTask(this)
                     };

            // Task order is fixed here: the loader task runs first in each cycle, then the
            // aggregator tasks in the order the infrastructure lists their domains.
            foreach (var domain in _infr.AggregatorDomains)
                _tasks.Add(domain.CreateTask(this));

            IsRestartable = false;
        }

        /// <summary>
        /// Stays false unless a derived class sets it. When true, repeated failures stop the
        /// process through StopBySelf instead of retrying forever.
        /// </summary>
        public bool IsRestartable { get; protected set; }

        /// <summary>
        /// Process is started
        /// </summary>
        public bool IsStarted
        {
            get { return _isStarted; }
        }

        /// <summary>
        /// Process is stopping
        /// </summary>
        public bool InStopping
        {
            get { return _inStopping; }
        }

        public DataProcessSettings Settings
        {
            get { return _settings; }
        }

        public ISqlConnection Connection
        {
            get { return _connection; }
        }

        /// <summary>
        /// Start the process asynchronously
        /// </summary>
        public void Start()
        {
            if (_isStarted) return;
            _inStopping = false;

            // Closes any connection left open by an earlier run, so the worker always starts with
            // a fresh connect attempt.
            ClearResources();
            _failedCount = 0;

            _thread = new Thread(StartHandler)
                      {
                          Name = "DataProcess" + (++_runtimeNum),
                          Priority = ThreadPriority.AboveNormal // higher priority
                      };
            // Set before the worker runs, so a worker that ends at once leaves it false.
            _isStarted = true;
            _thread.Start();
        }

        /// <summary>Stop the main thread in a natural way.
        /// </summary>
        public void Stop()
        {
            if (!_isStarted) return;
            // The check and both flag changes happen under the same lock as StopBySelf, so a
            // manual stop and a self-stop cannot both run the shutdown.
            lock (_lockThis)
            {
                if (_inStopping) return;
                _inStopping = true;
                _isStarted = false;
            }


            // The worker polls _inStopping between steps. The half-second sleep gives it a chance
            // to leave on its own before it is aborted.
            if (_thread != null && _thread.IsAlive)
            {
                // wait for controlled completion
                Thread.Sleep(500);

                if (_thread.IsAlive)
                    _thread.Abort(); // cancel

                _thread.Join(500); // wait for completion
            }

            ClearResources();

            _infr.LogService.Write(MessageType.Information,OutputType.ConsoleOnly, "Process is stopped");
        }

        /// <summary>
        /// Stop by self because of lost connection or exception was raised
        /// </summary>
        private void StopBySelf(Exception exception)
        {
            // If Stop already set _inStopping, this returns at once without invoking the stop
            // callback.
            lock (_lockThis)
            {
                if (_inStopping) return;
                _inStopping = true;
                _isStarted = false; // set flag to start again
            }


            ClearResources();

            // The infrastructure callback receives the exception that ended the worker, or null
            // when the main loop ended without one.
            _infr.InvokeOnProcessStopBySelf(exception);
        }

        /// <summary>
        /// Main thread
        /// </summary>
        private void StartHandler()
        {
            try
            {
                StartHandlerCore();
            }
            finally
            {
                // Whatever way the worker ends, the process reports itself as not started
                // afterwards.
                _isStarted = false;
            }
        }

        private void StartHandlerCore()
        {
            _infr.LogService.Write(MessageType.Information, OutputType.ConsoleOnly, "Process is started");
            try
            {
                DoTillSqlConnected(_connection);

                DoMainLoop();
            }
            catch (ThreadAbortException)
            {
                // ResetAbort lets the thread end normally after Stop aborts it. StopBySelf is
                // skipped here because Stop does the cleanup itself.
                Thread.ResetAbort();
                return;
            }
            catch (Exception e)
            {
                // Exceptions reach here from the first connection wait (a ConnectException that
                // cannot auto-reconnect) or from DoMainLoop's self-stop paths.
                StopBySelf(e);
                return;
            }
            // This is reached when the loop breaks on _inStopping; if Stop set that flag,
            // StopBySelf returns immediately.
            StopBySelf(null);

        }

        /// <summary>
        /// Main work
        /// </summary>
        private void DoMainLoop()
        {
            while (true)
            {
                try
                {
                    if (_inStopping)
                    {
                        break;
                    }

                    DoTillSqlConnected(_connection);
                    if (_inStopping)
                    {
                        break;
                    }

                    DoMainCycle();

                    _failedCount = 0;
                }
                catch (ThreadAbortException)
                {
                    throw; // traverse pass
                }
                catch (Exception e)
                {
                    try // the main flow was terminated
                    {
                        // Example with IsRestartable false: failure 1 is logged and the loop
                        // retries at once. Failures 2 to 120 each wait 1 second, about two minutes
                        // in all. From failure 121 on, each attempt waits 10 seconds.
                        _failedCount++;
                        if (_failedCount == 1)
                        {
                            _infr.LogService.Write(
                                MessageType.Error,
                                OutputType.ConsoleAndFile,
                                ExceptionFns.ParseException(e, true),
                                null, false,
                                5
                            );
                        }
                        else if (IsRestartable && _failedCount == 10)
                        {
                            // stop the process!
                            StopBySelf(e);
                            // With IsRestartable true, the tenth consecutive failure ends the
                            // worker. Failures 2 to 9 still take the one-second path.
                            return;
                        }
                        else
                        {
                            if (_failedCount <= 120) // wait for 2 minutes control period
                            {
                                Thread.Sleep(new TimeSpan(0, 0, 0, 1));
                                continue;
                            }

                            _infr.LogService.Write(
                                MessageType.Information,
                                OutputType.ConsoleOnly,
                                string.Format("Sleep {0} seconds (ERROR)", 10)
                            );
                            Thread.Sleep(new TimeSpan(0, 0, 0, 10));
                        }
                    }
                    catch (Exception) // the main flow termination can't be handled
                    {
                        // If logging or sleeping itself throws, a non-restartable process just
                        // loops again without waiting.
                        if (IsRestartable)
                        {
                            // stop the process!
                            StopBySelf(e); return;
                        }
                    }
                }
            }
        }

        private void DoMainCycle()
        {
            // Settings are refilled before every cycle, so changes made through the infrastructure
            // take effect on the next cycle.
            _infr.InvokeFillSettings(_settings); // reset settings for each data portion

            bool continueNeeded = false;
            bool stopAll = false;
            foreach (var task in _tasks) // execution of all available tasks
            {
                // A true result means the task has more work waiting. Setting stopAll skips the
                // remaining tasks for this cycle only.
                if (task.TryExecute(ref stopAll))  // all tasks execution
                    continueNeeded = true;
                if (stopAll)
                    break;
            }

            // When any task reports pending work, the cycle returns without sleeping and the loop
            // starts the next one immediately.
            if (continueNeeded) return; // more tense work

            if (_inStopping) return; 

            Thread.Sleep(_settings.MainCycleSleepInMs);         // calm work
        }


        #region SQL Server management

        private void DoTillSqlConnected(ISqlConnection connection)
        {
            // The failure count is local to each call, so every new wait logs its first failure
            // again.
            var failedCount = 0;
            while (true)
            {
                // Returns without a connection when stopping; callers check _inStopping again
                // before using it.
                if (_inStopping) return;

                try
                {
                    connection.EnsureConnected();
                }
                catch (ConnectException e)
                {
                    failedCount++;
                    // Errors flagged as not recoverable by automatic reconnect propagate to the
                    // caller. Other exception types are not caught here either.
                    if (!e.AutoConnectionPossible) throw;
                    // The first failure is logged and retried at once. Each later failure logs a
                    // console notice and waits 5 seconds before the next attempt.
                    if (failedCount == 1)
                    {
                        _infr.LogService.Write(
                            MessageType.Error,
                            OutputType.ConsoleAndFile,
                            ExceptionFns.ParseException(e, false),
                            null, false,
                            2 // do not notify
                        );
                    }
                    else
                    {
                        if (_inStopping) return;
                        _infr.LogService.Write(
                            MessageType.Information,
                            OutputType.ConsoleOnly,
                            "Sleep 5 sec (SQL ERROR)",
                            null, false,
                            2 // do not notify
                        );
                        Thread.Sleep(5000);
                    }
                    continue;
                }
                break;
            }
        }
        #endregion

        /// <summary>Dispose all resources
        /// </summary>
        public void Dispose()
        {
            ClearResources();
            // Dispose closes the connection and disposes the tasks but does not stop the worker
            // thread, so Stop should be called first if the process is running.
            foreach (var task in _tasks)
                task.Dispose();
        }

        /// <summary>
        /// Clear pointers to unnecessary objects to clean garbage collector
        /// </summary>
        private void ClearResources()
        {
            if (_connection != null)
            {
                _connection.CloseConnection();
            }
            // Dropping the reference lets Start create a new thread on the next run.
            _thread = null;
        }
    }
}
