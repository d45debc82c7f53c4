/*
 * Holds the application's shared services and state, plus the startup retry loop. The constructor
 * publishes the newest instance through the static Instance property, which LoaderTask and
 * SqlConnectionEh read to reach settings, logging and loader targets. Each service setter also
 * records its value in _services so Dispose can notify it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading;
using QUANOVAN.Eula.Util;

namespace QUANOVAN.SqlTags
{
    public partial class AppInfrastructureBase : IAppInfrastructure, IDisposable
    {
        static AppInfrastructureBase _instance;
        public static AppInfrastructureBase Instance { get => _instance; private set => _instance = value; }

        /// <summary>
        /// Only ever appended to by the setters below; nothing removes entries.
        /// </summary>
        private readonly List<Object> _services = new List<Object>();

        private ILogService _logService;
        private ISqlConnectionProvider _sqlConnectionProvider;
        private InFilesService _inFilesService;

        /// <summary>
        /// The last constructed instance replaces any earlier one in Instance.
        /// </summary>
        public AppInfrastructureBase()
        {
            Instance = this;
        }

        public IAppSettings AppSettings { get; set; }

        public ILogService LogService
        {
            get => _logService;
            set
            {
                _logService = value;
                _services.Add(value);
            }
        }
        public ISqlConnectionProvider SqlConnectionProvider
        {
            get => _sqlConnectionProvider;
            set
            {
                _sqlConnectionProvider = value;
                _services.Add(value);
            }
        }
        public InFilesService InFilesService
        {
            get => _inFilesService;
            set
            {
                _inFilesService = value;
                _services.Add(value);
            }
        }

        bool _disposed;
        DataProcess _dataProcess;
        ExtraDataProcess _extraDataProcess;
        LoaderTargetTi _loaderTargetTi;
        LoaderTargetTs _loaderTargetTs;

        public ISqlConnection SqlConnection { get; private set; }

        public LoaderDomain LoaderDomain { get; private set; }
        public List<AggregatorDomain> AggregatorDomains { get; private set; }

        public LoaderTargetTi LoaderTargetTi
        { get => _loaderTargetTi; }
        public LoaderTargetTs LoaderTargetTs
        { get => _loaderTargetTs; }


        /// <summary>
        /// Logs the process id, then calls Initialize until it succeeds, with no other way out of
        /// the loop. Only the first failure is logged, and its retry follows at once. Failures 2 to
        /// 9 wait 100 ms, failures 10 to 99 wait 1 s, and from the 100th on each waits 30 s; for
        /// example, the 12th failure sleeps one second.
        /// </summary>
        protected virtual void DoTillInitialized()
        {
            try
            {
                int procId = Process.GetCurrentProcess().Id;
                LogService.Write(MessageType.Information, OutputType.ConsoleAndFile, String.Format("Application is starting. ProcessId={0}", procId));
            }
            catch (Exception ex)
            {
                // A failure while reading the process id is logged but does not stop startup.
                LogService.Write(MessageType.Error, OutputType.ConsoleAndFile, ExceptionFns.ParseException(ex));
            }
            int requestsCount = 0;
            while (true)  //Thread inner cycle
            {
                try
                {
                    Initialize();
                    LogService.Write(MessageType.Information, OutputType.ConsoleAndFile, String.Format("In Files Path = {0}", _inFilesService.DirFullName));
                    break;
                }
                catch (Exception ex)
                {
                    requestsCount++;
                    if (requestsCount == 1)
                    {
                        LogService.Write(MessageType.Error, OutputType.ConsoleAndFile, ExceptionFns.ParseException(ex));
                        continue;
                    }
                    //Время бездействия потока
                    if (requestsCount < 10)
                        Thread.Sleep(100);
                    else if (requestsCount < 100)
                        Thread.Sleep(1000);
                    else
                        Thread.Sleep(30 * 1000);
                }
            }
        }

        /// <summary>
        /// A boxed integer used only as a monitor; because it is static, every instance shares it.
        /// </summary>
        protected static readonly object LockThis = 0;
    }
}
