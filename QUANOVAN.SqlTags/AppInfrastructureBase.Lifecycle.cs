/*
 * Brings the application up and down. Initialize opens the shared SQL connection and loads the
 * single Settings row into LoaderDomain, inserting an empty row when the table has none. It then
 * builds aggregator domains from the AggrDef rows, configures the input file service and creates
 * the loader targets and processing objects. StartThreads and StopThreads run or halt those
 * processes, and each ends with the UpdateControls hook. The Invoke methods route work through
 * SafeInvoke, which runs it under the static LockThis lock. Dispose tears everything down in a
 * fixed order, and only its first call does any work.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using QUANOVAN.Eula.Util;

namespace QUANOVAN.SqlTags
{
    public partial class AppInfrastructureBase : IAppInfrastructure
    {
        /// <summary>
        /// Each connection handed out gets ConfigureSqlConnection attached to its Opened event, so
        /// the session setting it applies is repeated every time that connection raises Opened,
        /// reconnects included.
        /// </summary>
        public ISqlConnection CreateSqlConnection()
        {
            ISqlConnection result = SqlConnectionProvider.CreateConnection();
            result.Opened += ConfigureSqlConnection;
            return result;
        }

        /// <summary>
        /// Can run again after a failure, since DoTillInitialized retries it. The connection,
        /// loader targets and process objects are created only while their fields are null, so a
        /// retry reuses them. LoaderDomain and AggregatorDomains are rebuilt from the database on
        /// every call.
        /// </summary>
        void Initialize()
        {
            if (SqlConnection == null)
                SqlConnection = CreateSqlConnection();

            // Throws when the database cannot be reached, which ends this attempt before
            // LoaderDomain or the domains are replaced.
            SqlConnection.EnsureConnected();

            LoaderDomain = new LoaderDomain();

            SqlCommand cmd = new SqlCommand("SELECT LoadingFileID, LoadingFileStage, LoadingFileDtMin, LoadingFileDtMax, LoadedBorder1, LoadedBorder2 FROM [Settings]", SqlConnection.Connection);
            // SingleRow asks only for the first row, so Settings is treated as a one-row table.
            SqlDataReader r = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);
            bool isDataExists = false;
            try
            {
                if (r.Read())
                {
                    isDataExists = true;
                    // i walks the columns in the order of the SELECT list, so a new column must be
                    // added to the list and read here at the same position.
                    int i = 0;
                    long? loadingFileId = DbValueConvert.ToNullableInt64(r.GetValue(i++));
                    // The column is read as a signed 64-bit value and cast to UInt64. NULL stays
                    // null, which TryExecute in LoaderTask reads as no file left mid-load.
                    LoaderDomain.LoadingFileId = loadingFileId == null ? (UInt64?)null : (UInt64)loadingFileId.Value;
                    LoaderDomain.LoadingFileStage = DbValueConvert.ToEnum<LoadingFileStage>(r.GetValue(i++));
                    LoaderDomain.LoadingFileDtMin = DbValueConvert.ToNullableDateTime(r.GetValue(i++));
                    LoaderDomain.LoadingFileDtMax = DbValueConvert.ToNullableDateTime(r.GetValue(i++));
                    LoaderDomain.LoadedBorder1 = DbValueConvert.ToNullableDateTime(r.GetValue(i++));
                    LoaderDomain.LoadedBorder2 = DbValueConvert.ToNullableDateTime(r.GetValue(i++));
                }
            }
            finally
            {
                // The reader must be closed before this connection can run the INSERT or any later
                // command.
                r.Close();
            }
            // With no Settings row, the UPDATE statements in LoaderTask would change nothing, so
            // an empty row is created here; LoaderDomain keeps its defaults for this run.
            if (!isDataExists)
            {
                cmd = new SqlCommand("INSERT INTO Settings(LoadingFileID) VALUES(null)", SqlConnection.Connection);
                cmd.ExecuteNonQuery();
            }

            List<AggrSettings> aggrList = QueryAggrDefCollection(SqlConnection.Connection);
            // The list comes back sorted by span with duplicate spans removed, and
            // CreateAggregatorDomains builds domains in that order.
            AggregatorDomains = CreateAggregatorDomains(aggrList);

            _inFilesService.DirectoryScanPeriodInSeconds = AppSettings.DirectoryScanPeriodInSeconds;
            _inFilesService.DirFullName = AppSettings.InFilesPath;
            // In dummy mode the service starts from the latest Dt in TagsTI, or from the current
            // local time when MAX returns NULL on an empty table. The directory set just above is
            // replaced by InFiles under the application's base directory.
            if (AppSettings.IsDummyFiles)
            {
                cmd = new SqlCommand("SELECT Max(Dt) FROM dbo.TagsTI", SqlConnection.Connection);
                cmd.CommandType = System.Data.CommandType.Text;
                DateTime minDate = DateTime.Now;
                Object resultObj = cmd.ExecuteScalar();
                if (resultObj != null)
                {
                    if (resultObj != DBNull.Value)
                    {
                        minDate = (DateTime)resultObj;
                    }
                }
                _inFilesService.ConfigureAsDummy(minDate);
                _inFilesService.DirFullName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InFiles");
            }
            // Runs after every setting above, so the service starts with the final period and
            // directory.
            _inFilesService.Initialize();

            // The loader targets are built once and kept across retries; LoaderTask reaches them
            // through the LoaderTargetTi and LoaderTargetTs properties.
            if (_loaderTargetTi == null)
            {
                LoaderTargetTi loader = new LoaderTargetTi();
                loader.Initialize();
                _loaderTargetTi = loader;
            }
            if (_loaderTargetTs == null)
            {
                LoaderTargetTs loader = new LoaderTargetTs();
                loader.Initialize();

                _loaderTargetTs = loader;
            }

            if (_dataProcess == null)
                _dataProcess = new DataProcess(this);
            // The extra process exists only when auto-truncate is on; StartThreads, StopThreads
            // and Dispose all check it for null.
            if (AppSettings.IsDbAutoTruncate)
            {
                if (_extraDataProcess == null)
                    _extraDataProcess = new ExtraDataProcess(this);
            }
        }

        /// <summary>
        /// Runs on each Opened event. SET DATEFORMAT dmy makes the session read date strings day
        /// first, then month, then year. The sender must be a SqlConnectionEh, or the cast throws
        /// InvalidCastException.
        /// </summary>
        static void ConfigureSqlConnection(Object sender, EventArgs e)
        {
            var conn = (SqlConnectionEh)sender;
            var cmd = new SqlCommand("SET DATEFORMAT dmy", conn.Connection);
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads every AggrDef row and keeps only usable ones. A row is dropped when its unit is
        /// Unknown, its SpanValue is zero or negative, TryInitialize fails, or its Span in ticks
        /// equals one already kept, so the first row with a given span wins. The result is sorted
        /// by ascending Span.
        /// </summary>
        public static List<AggrSettings> QueryAggrDefCollection(SqlConnection connection)
        {
            var list = new List<AggrSettings>();
            var cmd = new SqlCommand("SELECT Id, SpanUnit, SpanValue, DepthInDays, LoadedBorder1, LoadedBorder2 FROM [AggrDef]", connection);
            var r = cmd.ExecuteReader();
            try
            {
                var spans = new List<Int64>();
                while (r.Read())
                {
                    int i = 0;
                    AggrSettings item = new AggrSettings
                    {
                        Id = DbValueConvert.ToInt(r.GetValue(i++)),
                        SpanUnit = Utils.DeserializeTimeUnit(DbValueConvert.ToString(r.GetValue(i++))),
                        SpanValue = DbValueConvert.ToInt(r.GetValue(i++), 1),
                        DepthInDays = DbValueConvert.ToNullableInt(r.GetValue(i++)),
                        LoadedBorder1 = DbValueConvert.ToNullableDateTime(r.GetValue(i++)),
                        LoadedBorder2 = DbValueConvert.ToNullableDateTime(r.GetValue(i++))
                    };
                    if (item.SpanUnit == TimeUnit.Unknown)
                        continue;
                    if (item.SpanValue <= 0)
                        continue;

                    if (!item.TryInitialize())
                        continue;

                    if (spans.Contains(item.Span.Ticks))
                        continue;

                    list.Add(item);
                    spans.Add(item.Span.Ticks);
                }
            }
            finally
            {
                r.Close();
            }

            list.Sort((item1, item2) => item1.Span.CompareTo(item2.Span));
            return list;
        }

        /// <summary>
        /// Walks the settings in the given order, making a MonthAggregatorDomain for month spans
        /// and a plain AggregatorDomain otherwise. Assign receives the domains accepted so far;
        /// when it returns false, that domain is left out and later ones are assigned without it.
        /// </summary>
        static List<AggregatorDomain> CreateAggregatorDomains(List<AggrSettings> settingsList)
        {
            var domains = new List<AggregatorDomain>();
            foreach (var item in settingsList)
            {
                AggregatorDomain domain = null;
                switch (item.SpanUnit)
                {
                    case TimeUnit.Month:
                        {
                            domain = new MonthAggregatorDomain();
                        }
                        break;
                    default:
                        {
                            domain = new AggregatorDomain();
                        }
                        break;
                }
                if (!domain.Assign(item, domains))
                    continue;

                domains.Add(domain);
            }
            return domains;
        }

        /// <summary>
        /// Needs Initialize to have run, because _dataProcess is used without a null check.
        /// UpdateControls runs even when a Start call throws.
        /// </summary>
        public void StartThreads()
        {
            try
            {
                _dataProcess.Start();
                if (_extraDataProcess != null)
                    _extraDataProcess.Start();
            }
            finally
            {
                UpdateControls();
            }
        }
        /// <summary>
        /// Returns quietly when nothing was initialized. Otherwise it stops the main process before
        /// the extra one, and UpdateControls runs even if a Stop throws.
        /// </summary>
        public void StopThreads()
        {
            if (_dataProcess == null)
                return;
            try
            {
                _dataProcess.Stop();
                if (_extraDataProcess != null)
                    _extraDataProcess.Stop();
            }
            finally
            {
                UpdateControls();
            }
        }

        /// <summary>
        /// Hook for derived classes to refresh their display after a start or stop; the base
        /// version does nothing.
        /// </summary>
        protected virtual void UpdateControls()
        {
            if (_dataProcess == null)
                return;
        }

        /// <summary>
        /// LockThis is static, so the action is serialized against every SafeInvoke call in the
        /// process, not only calls on this instance.
        /// </summary>
        public void SafeInvoke<TPayload>(Action<TPayload> action, TPayload payload)
        {
            lock (LockThis)
            {
                action(payload);
            }
        }

        /// <summary>
        /// The overload is picked by the settings type, and the matching FillSettings copies values
        /// from AppSettings while the lock is held.
        /// </summary>
        public void InvokeFillSettings(DataProcessSettings settings)
        {
            SafeInvoke(FillSettings, settings);
        }
        public void InvokeFillSettings(ExtraDataProcessSettings settings)
        {
            SafeInvoke(FillSettings, settings);
        }

        void FillSettings(DataProcessSettings settings)
        {
            settings.BulkRowCount = AppSettings.BulkRowCount;
            settings.MainCycleSleepInMs = AppSettings.MainCycleSleepInMs;
            settings.LogIntervalEnabled = true;
            // Interval logging is always switched on with a fixed one-hour period, whatever
            // AppSettings holds.
            settings.LogIntervalInHours = 1;
        }
        void FillSettings(ExtraDataProcessSettings settings)
        {
            settings.TruncateStartHour = AppSettings.TruncateStartHour;
            settings.TruncateTsDepthInDays = AppSettings.TruncateTsDepthInDays;
            settings.TruncateTiDepthInDays = AppSettings.TruncateTiDepthInDays;
        }

        public void InvokeOnProcessStopBySelf(Exception exception)
        {
            SafeInvoke(OnProcessStopBySelf, exception);
        }
        /// <summary>
        /// A null exception means the process stopped without an error, and nothing is logged;
        /// otherwise the parsed message goes to the console only.
        /// </summary>
        protected virtual void OnProcessStopBySelf(Exception exception)
        {
            if (exception != null)
            {
                string msg = ExceptionFns.ParseException(exception, false);
                LogService.Write(MessageType.Error, OutputType.ConsoleOnly, msg);
            }
        }

        /// <summary>
        /// Освобождение неуправляемых
        /// </summary>
        public void Dispose()
        {
            // The flag is set before any teardown, so even if a later step throws, further calls
            // remain no-ops.
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            // The derived-class hook runs before anything in the base is released.
            ProtectedDispose();

            CommonUtils.Dispose(_loaderTargetTi);
            CommonUtils.Dispose(_loaderTargetTs);

            // The processes exist only once initialization got that far.
            if (_dataProcess != null)
                _dataProcess.Dispose();
            if (_extraDataProcess != null)
                _extraDataProcess.Dispose();

            // Visits every object assigned through the LogService, SqlConnectionProvider or
            // InFilesService setters, in assignment order. An object assigned twice is notified
            // twice, and null entries are skipped by the as cast.
            foreach (Object item in _services)
            {
                var disposing = item as IOnDisposing;
                if (disposing != null)
                    disposing.OnDisposing();
            }
        }

        /// <summary>
        /// Empty hook for derived classes.
        /// </summary>
        protected virtual void ProtectedDispose()
        {
        }
    }
}
