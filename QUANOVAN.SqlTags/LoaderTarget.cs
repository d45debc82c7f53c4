/*
 * Stages file records in a DataTable and writes them in batches to a SQL table with SqlBulkCopy,
 * leaving table names and the Value column to subclasses. Initialize reads the destination schema
 * through the application connection to find optional Flags and FlagsHi columns, and
 * AssignDataProcess supplies the batch size and the connection to write through. Each load then
 * runs BeginCopy, AddRow per record and EndCopy, with AddRow flushing full batches itself. The
 * bulk copier is kept between loads and rebuilt only when the process's connection object changes.
 */
using System;

using System.Data;
using System.Data.SqlClient;

namespace QUANOVAN.SqlTags
{
    public abstract class LoaderTarget : IDisposable
    {
        private readonly AppInfrastructureBase _infr;
        private readonly ILogService _logService;
        /// <summary>
        /// Reused buffer for one batch; its MinimumCapacity doubles as the flush threshold in
        /// AddRow.
        /// </summary>
        private readonly DataTable _table;

        private TargetOptions _options;
        private DataProcess _dataProcess;
        private DataProcessSettings _processSettings;
        private ISqlConnection _connection;

        private SqlBulkCopy _bulkCopy;
        /// <summary>
        /// The connection the current _bulkCopy was built on, compared by reference in BeginCopy to
        /// detect a replaced connection.
        /// </summary>
        private SqlConnection _bulkCopyNativeConnection;

        /// <summary>
        /// Set by subclass constructors; ShortTableName drives the schema lookup, FullTableName is
        /// the bulk copy destination and UITableName appears in log messages.
        /// </summary>
        protected string ShortTableName;
        protected string FullTableName;
        protected string UITableName;

        protected LoaderTarget()
        {
            _infr = AppInfrastructureBase.Instance;
            _logService = _infr.LogService;
            _table = new DataTable();
        }

        public DataTable Table { get { return _table; } }
        public SqlBulkCopy BulkCopy { get { return _bulkCopy; } }
        internal TargetOptions TargetOptions { get { return _options; } }


        public void Initialize()
        {
            TargetOptions options = QueryOptions();
            InitializeCore(options);
        }

        /// <summary>
        /// Overrides call this first and then add their own columns, which must include Value
        /// because ConfigureBulkCopy always maps it.
        /// </summary>
        protected virtual void InitializeCore(TargetOptions options)
        {
            _options = options;

            Table.Columns.Add("fileId", typeof(int));
            Table.Columns.Add("Dt", typeof(DateTime));
            Table.Columns.Add("FixDt", typeof(DateTime));
            Table.Columns.Add("Ch", typeof(byte));
            Table.Columns.Add("RTU", typeof(byte));
            Table.Columns.Add("Point", typeof(short));
            if ((_options & TargetOptions.Flags) > 0) Table.Columns.Add("Flags", typeof(short));
            if ((_options & TargetOptions.FlagsHi) > 0) Table.Columns.Add("FlagsHi", typeof(short));
        }

        protected TargetOptions QueryOptions()
        {
            TargetOptions options = TargetOptions.None;
            // determine targets fields
            string[] criteria = new string[] { null, "dbo", ShortTableName };
            DataTable schema = _infr.SqlConnection.Connection.GetSchema("Columns", criteria);

            foreach (DataRow schemaRow in schema.Rows)
            {
                string columnName = (string)schemaRow["COLUMN_NAME"];
                columnName = columnName.ToLower();
                switch (columnName)
                {
                    case "flags":
                        options |= TargetOptions.Flags;
                        break;
                    case "flagshi":
                        options |= TargetOptions.FlagsHi;
                        break;
                }
            }

            return options;
        }

        public void AssignDataProcess(DataProcess dataProcess)
        {
            _dataProcess = dataProcess;
            _processSettings = _dataProcess.Settings;
            _connection = _dataProcess.Connection;

            // Sets the batch size used by AddRow; with BulkRowCount 0 the row count never equals
            // the capacity after an add, so rows are written only by EndCopy.
            _table.MinimumCapacity = _processSettings.BulkRowCount;
        }

        protected virtual void ConfigureBulkCopy(SqlBulkCopy bulkCopy)
        {
            bulkCopy.DestinationTableName = FullTableName;

            bulkCopy.ColumnMappings.Clear();

            bulkCopy.ColumnMappings.Add("fileId", "fileId");

            bulkCopy.ColumnMappings.Add("Dt", "Dt");
            bulkCopy.ColumnMappings.Add("FixDt", "FixDt");
            bulkCopy.ColumnMappings.Add("Ch", "Ch");
            bulkCopy.ColumnMappings.Add("RTU", "RTU");
            bulkCopy.ColumnMappings.Add("Point", "Point");
            if ((_options & TargetOptions.Flags) > 0) bulkCopy.ColumnMappings.Add("Flags", "Flags");
            if ((_options & TargetOptions.FlagsHi) > 0) bulkCopy.ColumnMappings.Add("FlagsHi", "FlagsHi");

            bulkCopy.ColumnMappings.Add("Value", "Value");

            bulkCopy.BulkCopyTimeout = _infr.AppSettings.CommandTimeoutInSec;
        }


        public void BeginCopy()
        {
            _table.Clear();

            // A SqlBulkCopy stays bound to the connection it was created with, so if the data
            // process now holds a different connection object the old copier is closed and a new
            // one is configured.
            if (_bulkCopy != null && ! object.ReferenceEquals(_bulkCopyNativeConnection, _connection.Connection))
            {
                _bulkCopy.Close();
                _bulkCopy = null;
            }

            if (_bulkCopy == null)
            {
                _bulkCopyNativeConnection = _connection.Connection;
                _bulkCopy = new SqlBulkCopy(_bulkCopyNativeConnection);
                ConfigureBulkCopy(_bulkCopy);
            }
        }

        public void AddRow(int fileId, InFileRecord record)
        {
            DataRow row = _table.NewRow();
            FillRow(row, fileId, record);
            _table.Rows.Add(row);
            // Equality suffices because a successful write clears the table; with BulkRowCount
            // 1000 the 1000th row triggers a write and counting restarts from zero.
            if (_table.Rows.Count == _table.MinimumCapacity) WriteToServer();
        }

        protected virtual void FillRow(DataRow row, int fileId, InFileRecord record)
        {
            row["fileId"] = fileId;

            row["Dt"] = record.Dt;
            row["FixDt"] = record.FixDt;
            row["Ch"] = record.Ch;
            row["RTU"] = record.RTU;
            row["Point"] = (short)record.Point;
            if ((_options & TargetOptions.Flags) > 0) row["Flags"] = (short)record.Flags;
            if ((_options & TargetOptions.FlagsHi) > 0) row["FlagsHi"] = (short)record.FlagsHi;
        }

        public void EndCopy()
        {
            // Flushes the partial last batch; an empty table is skipped by WriteToServer.
            WriteToServer();
        }

        private void WriteToServer()
        {
            if (_table.Rows.Count == 0) return;

            int rowCount = _table.Rows.Count;
            DateTime dtBeg = DateTime.Now;

            // On failure the rows stay in the table, debug mode logs the table and row count, and
            // the exception propagates to the caller.
            try
            {
                _bulkCopy.WriteToServer(_table);
            }
            catch (Exception)
            {
                if (_infr.AppSettings.DebugMode)
                    _logService.Write(
                        MessageType.Information,
                        OutputType.ConsoleAndFile,
                        string.Format("SqlBulk ERROR {0} cnt={1}", UITableName, rowCount)
                    );
                throw;
            }

            DateTime dtEnd = DateTime.Now;
            TimeSpan span = dtEnd.Subtract(dtBeg);
            _table.Clear();

            _logService.Write(
                MessageType.Information,
                OutputType.ConsoleAndFile,
                string.Format("{0} Loaded {1} rows. {2}.", UITableName, rowCount, Utils.SmartFormat(span))
            );
        }

        public void Dispose()
        {
            // Closes only the bulk copier; the SqlConnection comes from the data process and is
            // not closed here.
            _table.Clear();

            if (_bulkCopy != null)
            {
                _bulkCopy.Close();
                _bulkCopy = null;
            }
        }
    }
}
