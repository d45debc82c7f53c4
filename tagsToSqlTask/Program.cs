/*
 * Runs as an external task that takes a pipe name as its first command-line argument. Main
 * prepends the executable path to the arguments and passes them to AppInfrastructure.RunApp, which
 * loads settings for that pipe, builds the log service and registers a trace server for the status
 * display. It then registers the process through cfsPmonLocalRegisterProcess to get start and stop
 * event handles and signals the start event. After that it starts the SQL and input-file services
 * and polls the stop event until it is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using QUANOVAN.SqlTags;
using QUANOVAN.Eula.TmsClient;
using QUANOVAN.Eula.TmsClient.Wraps;
using QUANOVAN.Eula.Util;

namespace AppNs
{
    class Program
    {
        static void Main(string[] args)
        {
            AppInfrastructure app = new AppInfrastructure();

            try
            {
                string[] argv = new string[args.Length + 1];
                // Element 0 holds the executable path, so the user's arguments start at index 1;
                // the whole array is later passed to cfsPmonLocalRegisterProcess along with its
                // length.
                argv[0] = Assembly.GetEntryAssembly().Location;
                args.CopyTo(argv, 1);

                app.RunApp(argv);
            }
            catch (Exception exc)
            {
                // Only exceptions thrown outside RegisterAndRun reach this handler, because
                // RegisterAndRun catches and logs its own. For example, running with no arguments
                // makes pArgs[1] throw in RunApp, and the exit code becomes 1.
                CfShare.e_printf(ExceptionFns.ParseException(exc, true) + "\n");
                Environment.ExitCode = 1;
            }
            finally
            {
                app.Dispose();
            }
        }
    }

    /// <summary>
    /// Sends log messages to the CfShare console functions, but only once ConsoleGot is set. Until
    /// then every call returns without output.
    /// </summary>
    class LogService : LogServiceBase
    {
        public bool ConsoleGot { get; set; }

        protected override void WriteToConsole(bool debug, EventLogEntryType messageType,
          bool toConsoleOnly, string pValue, IList<string> extraLines, ref bool handled)
        {
            if(!ConsoleGot)
                return;

            StringBuilder sb = new StringBuilder();

            // With extra lines, pValue (if not null) and each extra line are joined, each ending
            // in a newline. Without them, an empty or null message is dropped and any other
            // message gets a trailing newline.
            if(extraLines != null && extraLines.Count > 0)
            {
                sb.Length = 0;
                if(pValue != null) { sb.Append(pValue); sb.Append("\n"); }
                foreach(string s in extraLines)
                {
                    sb.Append(s);
                    sb.Append("\n");
                }
                pValue = sb.ToString();
                sb.Length = 0;
            }
            else
            {
                if(!String.IsNullOrEmpty(pValue))
                    pValue += "\n";
                else
                    return;
            }

            // Messages that are neither console-only nor debug always go to d_printf, whatever
            // their type. So an Error with both flags false goes to d_printf rather than e_printf.
            // Only console-only or debug messages are routed by type.
            if(!toConsoleOnly && !debug)
                CfShare.d_printf(pValue);
            else
                switch(messageType)
                {
                case EventLogEntryType.Error: CfShare.e_printf(pValue); break;
                case EventLogEntryType.Warning: CfShare.m_printf(pValue); break;
                case EventLogEntryType.Information: CfShare.d_printf(pValue); break;
                default: CfShare.d_printf(pValue); break;
                }
        }
    }

    public class AppInfrastructure : AppInfrastructureBase
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently created instance.
        /// </summary>
        public static AppInfrastructure Instance { get; private set; }

        public AppInfrastructure()
        {
            Instance = this;
        }

        string _tmcPipeName;
        TRACE_ITEM_STORAGE _tis;
        IntPtr _nameBuffer = IntPtr.Zero;
        IntPtr _descriptionBuffer = IntPtr.Zero;
        /// <summary>
        /// Event handles filled in by cfsPmonLocalRegisterProcess. Zero means the event was not
        /// created, and RunMainCycle waits on hStopEvent.
        /// </summary>
        uint hStartEvent, hStopEvent;

        internal void RunApp(string[] pArgs)
        {
            WriteToLogFile("=== Старт внешней задачи ===");

            _tmcPipeName = pArgs[1];

            try
            {
                RegisterAndRun(pArgs);
            }
            finally
            {
                // The two strings stay allocated for the whole run because they were passed to
                // strac_AllocServer, and they are freed only after RegisterAndRun has returned or thrown.
                if(_nameBuffer != IntPtr.Zero) Marshal.FreeCoTaskMem(_nameBuffer);
                if(_descriptionBuffer != IntPtr.Zero) Marshal.FreeCoTaskMem(_descriptionBuffer);
            }
        }

        void RegisterAndRun(string[] pArgs)
        {
            try
            {
                //Create and load the settings collection
                AppSettings s = QUANOVAN.SqlTags.AppSettings.Create4TmsTask(_tmcPipeName);
                s.Load();
                AppSettings = s;

                //Create our service objects
                LogService lgs = new LogService();
                lgs.IsDebugMode = s.DebugMode;
                lgs.VerbosityMax = s.LogVerbosity;
                LogService = lgs;

                //Windows GUI for task execution status
                CfShare.strac_SetConsoleDebug(false);
                _tis = new TRACE_ITEM_STORAGE();
                _nameBuffer = Marshal.StringToCoTaskMemAnsi("Tag files to SQL");
                _descriptionBuffer = Marshal.StringToCoTaskMemAnsi(", TM Server >> SQL");
                // The CoTaskMem strings are handed to the trace server here and must stay valid
                // until RunApp frees them.
                bool got = CfShare.strac_AllocServer(ref _tis,
                   Win32.GetCurrentProcessId(), 0, _nameBuffer, _descriptionBuffer);
                if(!got)
                    ThrowError("!strac_AllocServer");

                //Set state=initializing
                CfShare.strac_SetServerState(ref _tis, SERVER_STATE_MSG.SSM_STARTING);

                hStartEvent = 0;
                hStopEvent = 0;
                // If registration fails, or either handle comes back as zero, ThrowError stops
                // startup before the start event is set.
                got = CfShare.cfsPmonLocalRegisterProcess(pArgs.Length, pArgs, ref hStartEvent, ref hStopEvent);
                if(!got)
                    ThrowError("!cfsPmonLocalRegisterProcess");
                if(hStopEvent == 0)
                    ThrowError("Cannot create stop event!");
                if(hStartEvent == 0)
                    ThrowError("Cannot create start event!");

                // The start event is set only after both handles are known to be valid.
                got = Win32.SetEvent(hStartEvent);
                if(!got)
                    ThrowError("Couldn't fire start event!");

                CfShare.m_printf("Задача запущена\n");
                CfShare.strac_SetServerState(ref _tis, SERVER_STATE_MSG.SSM_RUNNING);

                // Console output is enabled only after the task has reported itself running, so
                // the log service writes nothing to the console during startup.
                lgs.ConsoleGot = true;

                try
                {
                    StartLoader();
                    RunMainCycle();

                    int procId = Process.GetCurrentProcess().Id;
                    LogService.Write(MessageType.Information, OutputType.ToFileOnly
                      , String.Format("Application is stopped. ProcessId={0}", procId), null, false, 0);
                }
                finally
                {
                    CfShare.m_printf("Задача остановлена\n");
                    // This runs even when the worker setup or the main cycle throws, so the
                    // reported state always moves from SSM_RUNNING to SSM_STOPPED once the task
                    // has reported itself started.
                    CfShare.strac_SetServerState(ref _tis, SERVER_STATE_MSG.SSM_STOPPED);
                }

            }
            catch(Exception exc)
            {
                // LogService is still null if settings creation or loading threw, so the error
                // goes straight to e_printf in that case.
                if(LogService != null)
                    LogService.Write(MessageType.Error, OutputType.ToFileOnly
                      , ExceptionFns.ParseException(exc, true), null, false, 0);
                else
                    CfShare.e_printf(ExceptionFns.ParseException(exc, true) + "\n");
            }
        }

        /// <summary>
        /// The connection provider and the input-file service are assigned to the base-class
        /// properties first. DoTillInitialized runs before StartThreads, so the init job finishes
        /// before the threads start.
        /// </summary>
        void StartLoader()
        {
            //Instantiate services
            SqlConnectionProvider scp = new SqlConnectionProvider();
            SqlConnectionProvider = scp;

            //Instantiate NOT-MAIN services
            InFilesService f = new InFilesService(this);
            InFilesService = f;

            //Do(or wait until) the init job
            DoTillInitialized();

            //And start its threads
            StartThreads();
        }

        /// <summary>
        /// Checks the stop event every two seconds with a zero timeout, so a stop request can take
        /// up to about two seconds to take effect. A return of 0 means the event is signalled,
        /// which stops the worker threads and ends the loop.
        /// </summary>
        void RunMainCycle()
        {
            int num = 0;

            while(true)
            {
                num++;
                Thread.Sleep(1000 * 2);

                uint rc = Win32.WaitForSingleObject(hStopEvent, 0);
                if(rc == 0)
                {
                    StopThreads();
                    break;
                }
            }
        }

        /// <summary>
        /// Logs to file only when LogService exists, then throws. Inside RegisterAndRun the
        /// exception is caught by its outer catch.
        /// </summary>
        void ThrowError(string message)
        {
            if(LogService != null)
                LogService.Write(MessageType.Error, OutputType.ToFileOnly, message, null, false, 0);
            throw new Exception(message);
        }

        /// <summary>
        /// Creates a fresh LogFile for each call and makes sure its directory exists, so it works
        /// before any settings or log service exist.
        /// </summary>
        void WriteToLogFile(string message)
        {
            LogFile lf = new LogFile();
            lf.EnsureDirectory();
            lf.WriteLine(message, null);
        }
    }
}
