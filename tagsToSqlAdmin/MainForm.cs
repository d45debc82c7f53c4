/*
 * Administers the SQL Server database that holds time-stamped tag values. The form's buttons
 * create or extend the database and its tables, apply column patches, open settings dialogs, copy
 * the tag, channel and RTU catalogs from a TMS server into catalog tables, and run diagnostics.
 * OnLoad loads AppSettings and shares it through AppInfrastructure, so every handler reads the
 * same connection string, whether through _appSettings or _infr.AppSettings. The .dtmx diagnostics
 * share one reader path: a handler opens the file and allocates _buffer. ReadNextRecord validates
 * framed records into the reused _inFileRecord, and the handler logs or bulk-copies each record
 * before asking for the next one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using QUANOVAN.Eula.TmsClient;
using QUANOVAN.Eula.TmsClient.Misc;
using QUANOVAN.Eula.Util;
using QUANOVAN.SqlTags;
using System.Windows.Forms;
using TmsConnection = QUANOVAN.Eula.TmsClient.Misc.TmsConnection;

namespace AppNs
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Infrastructure singleton taken in OnLoad. Its AppSettings is set to the same object as
        /// _appSettings, so the patch and bulk-copy methods that read _infr.AppSettings see the
        /// loaded connection string.
        /// </summary>
        private AppInfrastructure _infr;
        /// <summary>
        /// Loaded once in OnLoad. The database, catalog and TMS handlers read their connection
        /// details from it.
        /// </summary>
        private AppSettings _appSettings;
        /// <summary>
        /// Unmanaged scratch block passed to the struct deserializers. Each .dtmx test allocates
        /// 100 bytes for it at the start and frees it in its finally, so it is valid only while a
        /// test loop runs.
        /// </summary>
        private IntPtr _buffer;
        /// <summary>
        /// Both paths are set in OnLoad, so handlers that use them must not run before the form has
        /// loaded.
        /// </summary>
        private string _testDirPath;
        private string _testLogFilePath;

        #region Constructor

        public MainForm()
        {
            InitializeComponent();
        }

        #endregion

        #region Overrides

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Settings are loaded here rather than in the constructor and handed to the
            // infrastructure before any button can be clicked. Every database handler depends on
            // this connection string.
            _infr = AppInfrastructure.Instance;
            _appSettings = AppSettings.Create4UiApp();
            _appSettings.Load();
            _infr.AppSettings = _appSettings;

            // Example: the test files are looked up in <base directory>\TestData, and the log is
            // <base directory>\TestData\log.txt.
            _testDirPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData");
            _testLogFilePath = Path.Combine(_testDirPath, "log.txt");

            Application.Idle += OnIdle;
        }

        private void OnIdle(object sender, EventArgs args)
        {
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Settings editor shown modally; the using block disposes it once the dialog closes.
        /// </summary>
        private void editSettingsButton_Click(object sender, EventArgs e)
        {
            using (EditSettingsForm form = new EditSettingsForm())
                form.ShowDialog();
        }

        /// <summary>
        /// Creates the database if it is missing, adds any missing table, then runs the column
        /// patches in order. InitialCatalog is cleared so this first connection targets the
        /// server's default database and works even when the configured database does not exist
        /// yet. The tables are created on this connection after ChangeDatabase. Each patch opens
        /// its own connection from the unmodified connection string, so the patches run only after
        /// all tables exist.
        /// </summary>
        private void createDbButton_Click(object sender, EventArgs e)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(_appSettings.ConnectionString);
            string dbName = builder.InitialCatalog;
            builder.InitialCatalog = "";
            SqlConnection connection = new SqlConnection(builder.ConnectionString);

            try
            {
                connection.Open();

                // The Databases schema collection, restricted by name, returns zero rows when no
                // database has that name.
                DataTable databases = connection.GetSchema("Databases", new string[] { dbName });

                if (databases.Rows.Count == 0)
                {
                    // Closing brackets are doubled to escape the name inside [...]; for example, a
                    // name a]b becomes [a]]b].
                    SqlCommand cmd = new SqlCommand(string.Format("CREATE DATABASE [{0}]", dbName.Replace("]", "]]")), connection);
                    cmd.ExecuteNonQuery();
                }

                // Switches this connection to the target database so the table lookup and the
                // CREATE TABLE statements below run inside it.
                connection.ChangeDatabase(dbName);

                List<string> tables = new List<string>();
                // Names are lowercased so each CreateSqlTableOf* method can compare them with its
                // lowercase literal, whatever case the server stored.
                DataTable schema = connection.GetSchema("Tables", new string[] { dbName });
                foreach (DataRow row in schema.Rows)
                {
                    string tableName = ((string) row["TABLE_NAME"]).ToLower();
                    tables.Add(tableName);
                }

                // Each creator is skipped when its table already exists, so running this handler
                // again only adds what is missing. Existing tables keep their old columns, which
                // is why the patches follow.
                CreateSqlTableOfSettings(connection, tables);
                CreateSqlTableOfAggrDef(connection, tables);
                CreateSqlTableOfTagsTi(connection, tables);
                CreateSqlTableOfTagsTs(connection, tables);
                CreateSqlTableOfTagCatalog(connection, tables);
                CreateSqlTableOfChCatalog(connection, tables);
                CreateSqlTableOfRtuCatalog(connection, tables);
                CreateSqlTableOfTagType(connection, tables);

                // Patch 001 adds AggrDef.DepthInDays, 002 adds fileId, and 003 drops trid. Each
                // checks the current columns first, so all three can run repeatedly.
                ExecutePatch001();
                ExecutePatch002();
                ExecutePatch003();

                // Reached only when every step succeeded. Any exception leaves the handler after
                // the finally closes the connection.
                MessageBox.Show("Операция выполнена", "Сообщение");
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Removes the trid column. Only TagsTI is inspected: when it has trid, the column is
        /// dropped from TagsTI and then from TagsTS, and each command is disposed even if it
        /// throws. When TagsTI lacks trid, nothing changes; tables freshly created above never have
        /// that column.
        /// </summary>
        private void ExecutePatch003()
        {
            SqlConnection connection = new SqlConnection(_infr.AppSettings.ConnectionString);

            try
            {
                connection.Open();

                bool modified = false;
                // Restrictions for the Columns collection are catalog, schema and table. A null
                // catalog leaves the catalog unrestricted, and the connection is already on the
                // configured database.
                string[] criteria = new string[] { null, "dbo", "TagsTI" };
                DataTable columns = connection.GetSchema("Columns", criteria);

                foreach (DataRow row in columns.Rows)
                {
                    string columnName = (string)row["COLUMN_NAME"];
                    // Lowercased so the match on trid holds whatever case the column was declared
                    // in.
                    columnName = columnName.ToLower();

                    switch (columnName)
                    {
                        case "trid":
                            modified = true;
                            break;
                    }
                }

                if (modified)
                {
                    SqlCommand cmd = new SqlCommand("ALTER TABLE dbo.TagsTI DROP COLUMN trid", connection);
                    try { cmd.ExecuteNonQuery(); } finally { cmd.Dispose(); }

                    cmd = new SqlCommand("ALTER TABLE dbo.TagsTS DROP COLUMN trid", connection);
                    try { cmd.ExecuteNonQuery(); } finally { cmd.Dispose(); }
                }
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Adds a nullable int fileId column to TagsTI and TagsTS when TagsTI lacks it. Freshly
        /// created tables already declare fileId, so on them this patch does nothing; only older
        /// databases get the ALTERs.
        /// </summary>
        private void ExecutePatch002()
        {
            SqlConnection connection = new SqlConnection(_infr.AppSettings.ConnectionString);

            try
            {
                connection.Open();

                bool modified = false;
                string[] criteria = new string[] { null, "dbo", "TagsTI" };
                DataTable columns = connection.GetSchema("Columns", criteria);

                foreach (DataRow row in columns.Rows)
                {
                    string columnName = (string)row["COLUMN_NAME"];
                    columnName = columnName.ToLower();

                    switch (columnName)
                    {
                        case "fileid":
                            modified = true;
                            break;
                    }
                }

                if (!modified)
                {
                    SqlCommand cmd = new SqlCommand("ALTER TABLE dbo.TagsTI ADD fileId int NULL", connection);
                    try { cmd.ExecuteNonQuery(); } finally { cmd.Dispose(); }

                    cmd = new SqlCommand("ALTER TABLE dbo.TagsTS ADD fileId int NULL", connection);
                    try { cmd.ExecuteNonQuery(); } finally { cmd.Dispose(); }
                }
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Adds AggrDef.DepthInDays when it is missing and fills it from the older DepthInMonths
        /// column at 30 days per month. For example, 6 months becomes 180 days, and a NULL
        /// DepthInMonths stays NULL. A freshly created AggrDef already has DepthInDays and no
        /// DepthInMonths, so the check skips the UPDATE that refers to DepthInMonths.
        /// </summary>
        private void ExecutePatch001()
        {
            SqlConnection connection = new SqlConnection(_infr.AppSettings.ConnectionString);

            try
            {
                connection.Open();

                bool modified = false;
                string[] criteria = new string[] { null, "dbo", "AggrDef" };
                DataTable columns = connection.GetSchema("Columns", criteria);
                foreach (DataRow row in columns.Rows)
                {
                    string columnName = (string) row["COLUMN_NAME"];
                    columnName = columnName.ToLower();

                    switch (columnName)
                    {
                        case "depthindays":
                            modified = true;
                            break;
                    }
                }

                // Here modified means the column already exists. The ADD must come before the
                // UPDATE that writes into the new column.
                if (!modified)
                {
                    SqlCommand cmd = new SqlCommand("ALTER TABLE dbo.AggrDef ADD DepthInDays smallint NULL", connection);
                    try { cmd.ExecuteNonQuery(); } finally { cmd.Dispose(); }

                    cmd = new SqlCommand("UPDATE dbo.AggrDef SET DepthInDays = 30 * DepthInMonths", connection);
                    try { cmd.ExecuteNonQuery(); } finally { cmd.Dispose(); }
                }
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// All columns are nullable, and no rows are inserted here.
        /// </summary>
        private void CreateSqlTableOfSettings(SqlConnection connection, List<string> tables)
        {
            if (tables.Contains("settings")) return;

            StringBuilder sb = new StringBuilder();
            sb.Append("CREATE TABLE [dbo].[Settings]");
            sb.Append("([LoadingFileID] [bigint] NULL");
            sb.Append(",[LoadingFileStage] [tinyint] NULL");
            sb.Append(",[LoadingFileDtMin] [datetime] NULL");
            sb.Append(",[LoadingFileDtMax] [datetime] NULL");
            sb.Append(",[LoadedBorder1] [datetime] NULL");
            sb.Append(",[LoadedBorder2] [datetime] NULL");
            sb.Append(")");

            using (SqlCommand cmd = new SqlCommand(sb.ToString(), connection))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Rows are written by InsertSqlRowOfAggrDef and UpdateSqlRowOfAggrDef, so this column list
        /// must stay in step with those statements.
        /// </summary>
        private void CreateSqlTableOfAggrDef(SqlConnection connection, List<string> tables)
        {
            if (tables.Contains("aggrdef")) return;

            StringBuilder sb = new StringBuilder();
            sb.Append("CREATE TABLE [dbo].[AggrDef]");
            sb.Append("([Id] [tinyint] NOT NULL");
            sb.Append(",[SpanUnit] [varchar](50) NOT NULL");
            sb.Append(",[SpanValue] [tinyint] NOT NULL");
            sb.Append(",[DepthInDays] [smallint] NULL");
            sb.Append(",[LoadedBorder1] [datetime] NULL");
            sb.Append(",[LoadedBorder2] [datetime] NULL");
            sb.Append(")");

            using (SqlCommand cmd = new SqlCommand(sb.ToString(), connection))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Builds the INSERT by formatting the values straight into the SQL text. The span unit
        /// goes through Utils.SerializeTimeUnit and is quoted, and a missing depth becomes the
        /// literal null. Example: id 2, spanValue 1 and depthInDays null give
        /// VALUES(2,'&lt;unit&gt;',1,null). The caller supplies an open connection.
        /// </summary>
        public static void InsertSqlRowOfAggrDef(SqlConnection connection, int id, TimeUnit spanUnit, int spanValue, int? depthInDays)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(
                string.Format(
                    "INSERT INTO AggrDef(Id, SpanUnit, SpanValue, DepthInDays) VALUES({0},'{1}',{2},{3})",
                    id,
                    Utils.SerializeTimeUnit(spanUnit),
                    spanValue,
                    depthInDays.HasValue ? depthInDays.Value.ToString() : "null"
                )
            );

            using (SqlCommand cmd = new SqlCommand(sb.ToString(), connection))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The id is concatenated before string.Format runs, so only the depth fills {0}. Id 3 with
        /// depth 90 gives UPDATE AggrDef SET DepthInDays=90 WHERE Id=3, and a null depth sets the
        /// column to NULL.
        /// </summary>
        public static void UpdateSqlRowOfAggrDef(SqlConnection connection, int id, int? depthInDays)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(
                string.Format(
                    "UPDATE AggrDef SET DepthInDays={0} WHERE Id=" + id,
                    depthInDays.HasValue ? depthInDays.Value.ToString() : "null"
                )
            );


            using (SqlCommand cmd = new SqlCommand(sb.ToString(), connection))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Creates TagsTI and its clustered index on Dt in one batch, so rows are stored in
        /// timestamp order. The column set must match what ExecutePatch002 and ExecutePatch003
        /// expect: fileId present and no trid.
        /// </summary>
        private void CreateSqlTableOfTagsTi(SqlConnection connection, List<string> tables)
        {
            if (tables.Contains("tagsti")) return;

            StringBuilder sb = new StringBuilder();
            sb.Append("CREATE TABLE [dbo].[TagsTI]");
            sb.Append("([Dt] [datetime] NOT NULL");
            sb.Append(",[FixDt] [datetime] NOT NULL");
            sb.Append(",[Ch] [tinyint] NOT NULL");
            sb.Append(",[RTU] [tinyint] NOT NULL");
            sb.Append(",[Point] [smallint] NOT NULL");
            sb.Append(",[Value] [real] NOT NULL");
            sb.Append(",[Flags] [smallint] NOT NULL");
            sb.Append(",[FlagsHi] [smallint] NOT NULL");
            sb.Append(",[fileId] [int] NULL");
            sb.Append(")");
            sb.Append("CREATE CLUSTERED INDEX [IX_TagsTI] ON [dbo].[TagsTI]");
            sb.Append("([Dt] ASC)");

            using (SqlCommand cmd = new SqlCommand(sb.ToString(), connection))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Same layout as TagsTI, except that Value is tinyint and an extra required S2 column is
        /// added. The AppendLine separates the CREATE TABLE from the CREATE INDEX in the batch.
        /// </summary>
        private void CreateSqlTableOfTagsTs(SqlConnection connection, List<string> tables)
        {
            if (tables.Contains("tagsts")) return;

            StringBuilder sb = new StringBuilder();
            sb.Append("CREATE TABLE [dbo].[TagsTS]");
            sb.Append("([Dt] [datetime] NOT NULL");
            sb.Append(",[FixDt] [datetime] NOT NULL");
            sb.Append(",[Ch] [tinyint] NOT NULL");
            sb.Append(",[RTU] [tinyint] NOT NULL");
            sb.Append(",[Point] [smallint] NOT NULL");
            sb.Append(",[Value] [tinyint] NOT NULL");
            sb.Append(",[Flags] [smallint] NOT NULL");
            sb.Append(",[FlagsHi] [smallint] NOT NULL");
            sb.Append(",[S2] [smallint] NOT NULL");
            sb.Append(",[fileId] [int] NULL");
            sb.Append(")");
            sb.AppendLine();
            sb.Append("CREATE CLUSTERED INDEX [IX_TagsTS] ON [dbo].[TagsTS]");
            sb.Append("([Dt] ASC)");

            using (SqlCommand cmd = new SqlCommand(sb.ToString(), connection))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The composite primary key allows each (TagType, Ch, RTU, Point) combination at most
        /// once.
        /// </summary>
        private void CreateSqlTableOfTagCatalog(SqlConnection connection, List<string> tables)
        {
            if (tables.Contains("tagcatalog")) return;

            StringBuilder sb = new StringBuilder();
            sb.Append("CREATE TABLE [dbo].[TagCatalog]");
            sb.Append("([TagType] [tinyint] NOT NULL");
            sb.Append(",[Ch] [tinyint] NOT NULL");
            sb.Append(",[RTU] [tinyint] NOT NULL");
            sb.Append(",[Point] [smallint] NOT NULL");
            sb.Append(",[TagName] [varchar](100) NULL");   sb.AppendLine();
            sb.Append(",CONSTRAINT [PK_TagCatalog] PRIMARY KEY CLUSTERED([TagType] ASC, [Ch] ASC, [RTU] ASC, [Point] ASC)");
            sb.Append(")");

            using (SqlCommand cmd = new SqlCommand(sb.ToString(), connection))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// One row per channel, keyed by Ch.
        /// </summary>
        private void CreateSqlTableOfChCatalog(SqlConnection connection, List<string> tables)
        {
            if (tables.Contains("chcatalog")) return;

            StringBuilder sb = new StringBuilder();
            sb.Append("CREATE TABLE [dbo].[ChCatalog]");
            sb.Append("([Ch] [tinyint] NOT NULL");
            sb.Append(",[Name] [varchar](100) NULL");   sb.AppendLine();
            sb.Append(",CONSTRAINT [PK_ChCatalog] PRIMARY KEY CLUSTERED([Ch] ASC)");
            sb.Append(")");

            using (SqlCommand cmd = new SqlCommand(sb.ToString(), connection))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// RTU numbers form a key only together with their channel, hence the two-column primary
        /// key.
        /// </summary>
        private void CreateSqlTableOfRtuCatalog(SqlConnection connection, List<string> tables)
        {
            if (tables.Contains("rtucatalog")) return;

            StringBuilder sb = new StringBuilder();
            sb.Append("CREATE TABLE [dbo].[RtuCatalog]");
            sb.Append("([Ch] [tinyint] NOT NULL");
            sb.Append(",[RTU] [tinyint] NOT NULL");
            sb.Append(",[Name] [varchar](100) NULL");   sb.AppendLine();
            sb.Append(",CONSTRAINT [PK_RtuCatalog] PRIMARY KEY CLUSTERED([Ch] ASC, [RTU] ASC)");
            sb.Append(")");

            using (SqlCommand cmd = new SqlCommand(sb.ToString(), connection))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Creates the lookup table and seeds it with ids 1, 2 and 3 in the same batch. The rows
        /// are therefore inserted only when the table is new; an existing TagType is left as it is.
        /// </summary>
        private void CreateSqlTableOfTagType(SqlConnection connection, List<string> tables)
        {
            if (tables.Contains("tagtype")) return;

            StringBuilder sb = new StringBuilder();
            sb.Append("CREATE TABLE [dbo].[TagType]");
            sb.Append("([Id] [tinyint] NOT NULL");
            sb.Append(",[Title] [char](3) NOT NULL"); sb.AppendLine();
            sb.Append(",CONSTRAINT [PK_TagType] PRIMARY KEY CLUSTERED([Id] ASC)"); sb.AppendLine();
            sb.AppendLine(")");
            sb.AppendLine("INSERT [dbo].[TagType] (Id, Title) VALUES(1, 'ТС')");
            sb.AppendLine("INSERT [dbo].[TagType] (Id, Title) VALUES(2, 'ТИТ')");
            sb.AppendLine("INSERT [dbo].[TagType] (Id, Title) VALUES(3, 'ТИИ')");

            using (SqlCommand cmd = new SqlCommand(sb.ToString(), connection))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Checks the lowercase table list before delegating, because the static overload issues
        /// CREATE TABLE unconditionally and the server rejects a name that already exists.
        /// </summary>
        private void CreateSqlTableOfAggr(SqlConnection connection, List<string> tables, int id)
        {
            string tableName = AggregatorDomain.GetTableName(id);
            string tab = tableName.ToLower();

            if (tables.Contains(tab))
                return;

            CreateSqlTableOfAggr(connection, id);
        }

        /// <summary>
        /// Creates one aggregation table, named by AggregatorDomain.GetTableName(id). The primary
        /// key on (Border1, Ch, RTU, Point) allows one row per tag per Border1 value. ValueMin,
        /// ValueMax and ValueAvg are required, while Unreliable may be NULL.
        /// </summary>
        public static void CreateSqlTableOfAggr(SqlConnection connection, int id)
        {
            string tableName = AggregatorDomain.GetTableName(id);

            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("CREATE TABLE [dbo].[{0}]", tableName));
            sb.Append("([Border1] [datetime] NOT NULL");
            sb.Append(",[Ch] [smallint] NOT NULL");
            sb.Append(",[RTU] [smallint] NOT NULL");
            sb.Append(",[Point] [smallint] NOT NULL");
            sb.Append(",[ValueMin] [real] NOT NULL");
            sb.Append(",[ValueMax] [real] NOT NULL");
            sb.Append(",[ValueAvg] [real] NOT NULL");
            sb.Append(",[Unreliable] [bit] NULL"); sb.AppendLine();
            sb.Append(string.Format("CONSTRAINT [PK_{0}] PRIMARY KEY CLUSTERED", tableName));
            sb.Append("([Border1] ASC,[Ch] ASC,[RTU] ASC,[Point] ASC)"); sb.AppendLine();
            sb.Append(")");

            using (SqlCommand cmd = new SqlCommand(sb.ToString(), connection))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Aggregation setup dialog, shown modally and disposed on close.
        /// </summary>
        private void configureDbButton_Click(object sender, EventArgs e)
        {
            using (ConfigureDbForm form = new ConfigureDbForm())
                form.ShowDialog();
        }

        /// <summary>
        /// Replaces the contents of TagCatalog, ChCatalog and RtuCatalog with what the TMS server
        /// reports. The connection is configured from settings before EnsureConnected, and the
        /// finally closes it on every path, including the early return for an empty tree.
        /// </summary>
        private void copyTagCatalogButton_Click(object sender, EventArgs e)
        {
            TmsConnection tms = new TmsConnection();
            tms.Server = _appSettings.TmcServerName;
            tms.Pipe = _appSettings.TmcPipeName;
            tms.User = _appSettings.ProcessName;

            try
            {
                //1)Получаем дерево всех id..idrtu..tt..Point
                tms.EnsureConnected();

                // Both state enumerations are loaded before the walk, because the channel, RTU and
                // tag name lookups below read from them. The using blocks dispose them before the
                // connection is closed.
                using (HiLevel.TagStateEnum tagState = new HiLevel.TagStateEnum(tms.Cid))
                using (HiLevel.RtuStateEnum rtuState = new HiLevel.RtuStateEnum(tms.Cid))
                {
                    tagState.LoadData();
                    rtuState.LoadData();

                    Dictionary<int, Dictionary<int, Dictionary<HiLevel.TagType, List<int>>>> tree = HiLevel.Fns.GetTagTree(tms.Cid); //id-> idrtu-> tt-> List<Point>

                    // Returning here leaves all three SQL catalogs unchanged, since truncation
                    // happens only in the copy methods below.
                    if (tree == null || tree.Count == 0)
                    {
                        MessageBox.Show("Данные отсутствуют");
                        return;
                    }

                    // In-memory tables whose column names match the SourceColumn settings in the
                    // Copy*Core methods. Keys are held as byte or short and sent as int
                    // parameters.
                    DataTable catalog = new DataTable();                    //Прообраз таблицы TagCatalog
                    catalog.Columns.Add("TagType", typeof(byte));
                    catalog.Columns.Add("Ch", typeof(short));
                    catalog.Columns.Add("RTU", typeof(short));
                    catalog.Columns.Add("Point", typeof(short));
                    catalog.Columns.Add("TagName", typeof(string));

                    DataTable chCatalog = new DataTable();                    //Прообраз таблицы ChCatalog
                    chCatalog.Columns.Add("Ch", typeof(short));
                    chCatalog.Columns.Add("Name", typeof(string));

                    DataTable rtuCatalog = new DataTable();                    //Прообраз таблицы RtuCatalog
                    rtuCatalog.Columns.Add("Ch", typeof(short));
                    rtuCatalog.Columns.Add("RTU", typeof(short));
                    rtuCatalog.Columns.Add("Name", typeof(string));

                    // Counts only tag rows, not channels or RTUs. For example, 2 channels with 3
                    // RTUs holding 40 points report 40.
                    int count = 0;

                    foreach (KeyValuePair<int, Dictionary<int, Dictionary<HiLevel.TagType, List<int>>>> chNode in tree)
                    {
                        // A channel gets its row when its node is visited, so a channel present in
                        // the tree appears in ChCatalog even if it has no RTUs or points. The same
                        // holds for RTUs with no points.
                        string chName = tagState.GetChName(tms.Cid, chNode.Key); 
                        chCatalog.Rows.Add((short) chNode.Key, chName);

                        foreach (KeyValuePair<int, Dictionary<HiLevel.TagType, List<int>>> rtuNode in chNode.Value)
                        {
                            string rtuName = rtuState.GetRtuName(chNode.Key, rtuNode.Key);
                            rtuCatalog.Rows.Add((short) chNode.Key, (short) rtuNode.Key, rtuName);

                            foreach (KeyValuePair<HiLevel.TagType, List<int>> typeNode in rtuNode.Value)
                            {
                                foreach (int p in typeNode.Value)
                                {
                                    // The tag type enum is cast to byte; channel, RTU and point
                                    // numbers are cast to short.
                                    string tagName = tagState.GetTagName(tms.Cid, typeNode.Key, chNode.Key, rtuNode.Key, p);

                                    catalog.Rows.Add((byte) typeNode.Key, (short) chNode.Key, (short) rtuNode.Key, (short) p, tagName);
                                    count++;
                                }
                            }
                        }
                    }

                    // Each copy opens its own connection with no shared transaction. If a later
                    // copy throws, the earlier catalogs have already been replaced.
                    CopyTagCatalogCore(catalog);
                    CopyChCatalogCore(chCatalog);
                    CopyRtuCatalogCore(rtuCatalog);

                    MessageBox.Show("Операция выполнена. Всего объектов = " + count);
                }
            }
            finally
            {
                tms.Close();
            }
        }

        /// <summary>
        /// Truncates TagCatalog, then inserts every row of the table through the adapter. The rows
        /// were added with Rows.Add and never accepted, so all of them are in the Added state, and
        /// Update runs the insert command once per row. UpdatedRowSource.None keeps it from mapping
        /// anything back into the table.
        /// </summary>
        private void CopyTagCatalogCore(DataTable table)
        {
            using (SqlConnection connection = new SqlConnection(_appSettings.ConnectionString))
            {
                connection.Open();

                SqlCommand cmd1 = new SqlCommand("TRUNCATE TABLE TagCatalog", connection);
                cmd1.ExecuteNonQuery();

                SqlDataAdapter adapter = new SqlDataAdapter();
                SqlCommand cmd2 = new SqlCommand("INSERT INTO TagCatalog(TagType,Ch,RTU,Point,TagName) VALUES(@TagType,@Ch,@RTU,@Point,@TagName)",
                                                 connection);
                cmd2.UpdatedRowSource = UpdateRowSource.None;

                SqlParameter p;
                p = cmd2.Parameters.Add("@TagType", SqlDbType.Int); p.SourceColumn = "TagType";
                p = cmd2.Parameters.Add("@Ch", SqlDbType.Int); p.SourceColumn = "Ch";
                p = cmd2.Parameters.Add("@RTU", SqlDbType.Int); p.SourceColumn = "RTU";
                p = cmd2.Parameters.Add("@Point", SqlDbType.Int); p.SourceColumn = "Point";
                p = cmd2.Parameters.Add("@TagName", SqlDbType.VarChar, 100); p.SourceColumn = "TagName";

                adapter.InsertCommand = cmd2;
                adapter.Update(table);
            }
        }

        /// <summary>
        /// Same truncate-then-insert pattern as CopyTagCatalogCore, for channel names.
        /// </summary>
        private void CopyChCatalogCore(DataTable table)
        {
            using (SqlConnection connection = new SqlConnection(_appSettings.ConnectionString))
            {
                connection.Open();

                SqlCommand cmd1 = new SqlCommand("TRUNCATE TABLE ChCatalog", connection);
                cmd1.ExecuteNonQuery();

                SqlDataAdapter adapter = new SqlDataAdapter();
                SqlCommand cmd2 = new SqlCommand("INSERT INTO ChCatalog(Ch,Name) VALUES(@Ch,@Name)", connection);
                cmd2.UpdatedRowSource = UpdateRowSource.None;

                SqlParameter p;
                p = cmd2.Parameters.Add("@Ch", SqlDbType.Int); p.SourceColumn = "Ch";
                p = cmd2.Parameters.Add("@Name", SqlDbType.VarChar, 100); p.SourceColumn = "Name";

                adapter.InsertCommand = cmd2;
                adapter.Update(table);
            }
        }

        /// <summary>
        /// Same pattern, for RTU names keyed by channel and RTU.
        /// </summary>
        private void CopyRtuCatalogCore(DataTable table)
        {
            using (SqlConnection connection = new SqlConnection(_appSettings.ConnectionString))
            {
                connection.Open();

                SqlCommand cmd1 = new SqlCommand("TRUNCATE TABLE RtuCatalog", connection);
                cmd1.ExecuteNonQuery();

                SqlDataAdapter adapter = new SqlDataAdapter();
                SqlCommand cmd2 = new SqlCommand("INSERT INTO RtuCatalog(Ch,RTU,Name) VALUES(@Ch,@RTU,@Name)", connection);
                cmd2.UpdatedRowSource = UpdateRowSource.None;

                SqlParameter p;
                p = cmd2.Parameters.Add("@Ch", SqlDbType.Int); p.SourceColumn = "Ch";
                p = cmd2.Parameters.Add("@RTU", SqlDbType.Int); p.SourceColumn = "RTU";
                p = cmd2.Parameters.Add("@Name", SqlDbType.VarChar, 100); p.SourceColumn = "Name";

                adapter.InsertCommand = cmd2;
                adapter.Update(table);
            }
        }

        /// <summary>
        /// Diagnostic that lists the TagsTI columns twice, once with a fourth restriction on the
        /// column name and once without, so the two results can be compared in one message box.
        /// </summary>
        private void sqlTestButton_Click(object sender, EventArgs e)
        {
            StringBuilder sb = new StringBuilder();

            using (SqlConnection connection = new SqlConnection(_appSettings.ConnectionString))
            {
                connection.Open();

                sb.AppendLine("GetSchema('Columns', null, 'dbo', 'TagsTI', 'Flags%') RESULT:");
                
                string [] criteria1 = new string [4] { null, "dbo", "TagsTI", "Flags%" };
                DataTable columns1 = connection.GetSchema("Columns", criteria1);
                foreach (DataRow row in columns1.Rows)
                {
                    string columnName = (string)row["COLUMN_NAME"];
                    sb.AppendLine("[" + columnName + "]");
                }

                sb.AppendLine();
                sb.AppendLine("GetSchema('Columns', null, 'dbo', 'TagsTI) RESULT:");

                string [] criteria2 = new string [3] { null, "dbo", "TagsTI" };
                DataTable columns2 = connection.GetSchema("Columns", criteria2);
                foreach (DataRow row in columns2.Rows)
                {
                    string columnName = (string)row["COLUMN_NAME"];
                    sb.AppendLine("[" + columnName + "]");
                }

                connection.Close();
            }

            MessageBox.Show(sb.ToString(), "Results");
        }

        /// <summary>
        /// Diagnostic that decodes a chosen .dtmx file into the test log, one numbered line per
        /// accepted record. The old log is deleted first. Checksum rejections from ReadNextRecord
        /// are appended to the same file between the record lines.
        /// </summary>
        private void dtmxTestButton_Click(object sender, EventArgs e)
        {
            // CreateDirectory does nothing when the folder exists, so the dialog always has an
            // existing folder to start in.
            Directory.CreateDirectory(_testDirPath);

            OpenFileDialog dlg = new OpenFileDialog();

            dlg.InitialDirectory = _testDirPath;
            dlg.Filter = "файл (*.dtmx)|*.dtmx";
            dlg.FilterIndex = 1;
            dlg.CheckFileExists = true;

            if (dlg.ShowDialog() != DialogResult.OK)
                return;

            string inFilePath = dlg.FileName;
            // File.Delete does not throw when the file is missing, so the first run works too.
            File.Delete(_testLogFilePath);

            // The reader starts at offset 0 and is closed in the finally, along with freeing
            // _buffer.
            BinaryReader binReader = new BinaryReader(File.OpenRead(inFilePath), new UTF8Encoding());
            binReader.BaseStream.Position = 0;

            // 100 bytes matches _recArr, the largest payload ReadNextRecord accepts.
            _buffer = Marshal.AllocHGlobal(100);
            try
            {
                int n = 0;
                while (ReadNextRecord(binReader, _inFileRecord))
                {
                    // The counter is written with three digits, so the seventh record starts with
                    // 007. The record text comes from its ToString, and lines are written in
                    // Windows code page 1251.
                    File.AppendAllText(_testLogFilePath, string.Format("{0:000} {1}\r\n", ++n, _inFileRecord), Encoding.GetEncoding(1251));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(_buffer);
                binReader.Close();
            }

            MessageBox.Show("See file " + _testLogFilePath);
        }

        /// <summary>
        /// Reads framed records until one is valid, fills record with it and returns true. Returns
        /// false at the end of the stream, on a short read, or on a header whose length is 0 or
        /// above the 100-byte buffer. Each frame is a 4-byte header (checksum, length, type,
        /// reserved) followed by that many payload bytes. record is overwritten on every success,
        /// so the caller must use it before the next call.
        /// </summary>
        private bool ReadNextRecord(BinaryReader binReader, InFileRecord record)
        {
            while (true)
            {
                Array.Clear(_headerArr, 0, 4);
                int bytesRead = binReader.Read(_headerArr, 0, 4);
                if (bytesRead != 4) return false;

                byte chks = _headerArr[0];
                byte len = _headerArr[1];
                byte type = _headerArr[2];
                byte res = _headerArr[3];

                // len is a byte, so this catches only 0; a zero length is treated as the end of
                // the data.
                if (len <= 0) return false;
                if (len > _recArr.Length) return false;

                Array.Clear(_recArr, 0, len);
                bytesRead = binReader.Read(_recArr, 0, len);
                if (bytesRead != len) return false;

                // The checksum is the byte sum of len, type, res and the payload, wrapping at 256.
                // Example: len 2, type 1, res 0 and payload bytes 16 and 245 sum to 264, which
                // wraps to 8, so the header byte must be 8.
                byte chks2 = 0;
                chks2 += len; chks2 += type; chks2 += res;
                for (int i = 0; i < len; i++) chks2 += _recArr[i];
                // The payload has already been consumed, so skipping this frame keeps the stream
                // aligned on the next header.
                if (chks2 != chks)
                {
                    File.AppendAllText(_testLogFilePath, "Запись забракована (chks)\r\n", Encoding.GetEncoding(1251));
                    continue;
                }
                
                // A type that matches none of these cases falls out of the switch, and the loop
                // reads the next frame, so unknown record kinds are skipped without a log line.
                switch ((InFileRecordType)type)
                {
                    case InFileRecordType.Status:
                        DTMX_STATUS status;
                        // Deserialization gets the payload length and the unmanaged scratch
                        // _buffer, which the calling handler must have allocated.
                        if (!_statusHelper.Deserialize(_recArr, len, out status, _buffer))
                        {
                            /*Record deserialization error. Skip.*/
                            continue;
                        }

                        InFilesService.FillRecord(record, status);
                        return true;

                    case InFileRecordType.Analog:
                        DTMX_ANALOG analog;
                        if (!_analogHelper.Deserialize(_recArr, len, out analog, _buffer))
                        {
                            /*Record deserialization error. Skip.*/
                            continue;
                        }

                        InFilesService.FillRecord(record, analog);
                        return true;

                    case InFileRecordType.Accum:
                        DTMX_ACCUM accum;
                        if (!_accumHelper.Deserialize(_recArr, len, out accum, _buffer))
                        {
                            /*Record deserialization error. Skip.*/
                            continue;
                        }

                        InFilesService.FillRecord(record, accum);
                        return true;
                }
            }
        }

        /// <summary>
        /// One helper per record struct, reused across all reads.
        /// </summary>
        private readonly StructSerializationHelper<DTMX_STATUS> _statusHelper = new StructSerializationHelper<DTMX_STATUS>();
        private readonly StructSerializationHelper<DTMX_ANALOG> _analogHelper = new StructSerializationHelper<DTMX_ANALOG>();
        private readonly StructSerializationHelper<DTMX_ACCUM> _accumHelper = new StructSerializationHelper<DTMX_ACCUM>();
        /// <summary>
        /// A single record instance, refilled by each ReadNextRecord call and shared by both .dtmx
        /// handlers.
        /// </summary>
        private readonly InFileRecord _inFileRecord = new InFileRecord();
        private readonly byte[] _headerArr = new byte[4];     /*chks, len, type, res*/
        /// <summary>
        /// Its length is the upper bound on len checked in ReadNextRecord.
        /// </summary>
        private readonly byte[] _recArr = new byte[100];      /*record*/

        /// <summary>
        /// Diagnostic that loads every accepted record from a chosen .dtmx file into memory, then
        /// bulk-copies them into the temporary table #test1. Checksum rejections are still appended
        /// to the test log, which this handler does not clear.
        /// </summary>
        private void dtmxTest2Button_Click(object sender, EventArgs e)
        {
            Directory.CreateDirectory(_testDirPath);

            OpenFileDialog dlg = new OpenFileDialog();

            dlg.InitialDirectory = _testDirPath;
            dlg.Filter = "файл (*.dtmx)|*.dtmx";
            dlg.FilterIndex = 1;
            dlg.CheckFileExists = true;

            if (dlg.ShowDialog() != DialogResult.OK)
                return;

            string inFilePath = dlg.FileName;
            // Column names match #test1 and the bulk-copy mappings. ValueXxx is last here but
            // comes after Point on the server, which is why the mappings are set by name.
            DataTable table = new DataTable();
            table.Columns.Add("Dt", typeof(DateTime));
            table.Columns.Add("FixDt", typeof(DateTime));
            table.Columns.Add("Ch", typeof(byte));
            table.Columns.Add("RTU", typeof(byte));
            table.Columns.Add("Point", typeof(short));
            table.Columns.Add("Flags", typeof(short));
            table.Columns.Add("FlagsHi", typeof(short));
            table.Columns.Add("ValueXxx", typeof(float));

            BinaryReader binReader = new BinaryReader(File.OpenRead(inFilePath), new UTF8Encoding());
            binReader.BaseStream.Position = 0;

            _buffer = Marshal.AllocHGlobal(100);
            try
            {
                while (ReadNextRecord(binReader, _inFileRecord))
                {
                    DataRow row = table.NewRow();
                    FillRow(row, _inFileRecord);
                    table.Rows.Add(row);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(_buffer);
                binReader.Close();
            }

            // The file is read completely and closed before the SQL connection opens.
            SqlConnection connection = new SqlConnection(_infr.AppSettings.ConnectionString);
            try
            {
                connection.Open();

                StringBuilder sb = new StringBuilder();
                sb.Append("CREATE TABLE #test1");
                sb.Append("([Dt] [datetime] NOT NULL");
                sb.Append(",[FixDt] [datetime] NOT NULL");
                sb.Append(",[Ch] [tinyint] NOT NULL");
                sb.Append(",[RTU] [tinyint] NOT NULL");
                sb.Append(",[Point] [smallint] NOT NULL");
                sb.Append(",[ValueXxx] [real] NOT NULL");
                sb.Append(",[Flags] [smallint] NOT NULL");
                sb.Append(",[FlagsHi] [smallint] NOT NULL");
                sb.Append(")");
                
                // The temporary table belongs to this connection's session, so the bulk copy must
                // use this same connection.
                CreateTemporaryTable(connection, "#test1", sb.ToString());

                SqlBulkCopy bulkCopy = new SqlBulkCopy(connection);
                bulkCopy.DestinationTableName = "#test1";

                bulkCopy.ColumnMappings.Clear();
                bulkCopy.ColumnMappings.Add("Dt", "Dt");
                bulkCopy.ColumnMappings.Add("FixDt", "FixDt");
                bulkCopy.ColumnMappings.Add("Ch", "Ch");
                bulkCopy.ColumnMappings.Add("RTU", "RTU");
                bulkCopy.ColumnMappings.Add("Point", "Point");
                bulkCopy.ColumnMappings.Add("Flags", "Flags");
                bulkCopy.ColumnMappings.Add("FlagsHi", "FlagsHi");
                bulkCopy.ColumnMappings.Add("ValueXxx", "ValueXxx");

                bulkCopy.WriteToServer(table);
                bulkCopy.Close();
            }
            finally
            {
                connection.Close();
            }

            // Reports the rows held in memory, which are the rows sent to the server.
            MessageBox.Show(string.Format("BulkCopy done. rows={0}", table.Rows.Count));
        }

        /// <summary>
        /// Copies one decoded record into a row shaped like #test1. Point, Flags and FlagsHi are
        /// cast to short to fit the smallint columns.
        /// </summary>
        private static void FillRow(DataRow row, InFileRecord record)
        {
            row["Dt"] = record.Dt;
            row["FixDt"] = record.FixDt;
            row["Ch"] = record.Ch;
            row["RTU"] = record.RTU;
            row["Point"] = (short)record.Point;
            row["Flags"] = (short)record.Flags;
            row["FlagsHi"] = (short)record.FlagsHi;
            // A value whose magnitude is below Utils.MySqlSingleEpsilon is written as exactly 0,
            // so such tiny nonzero floats never reach the real column.
            if (Math.Abs(record.TiValue) < Utils.MySqlSingleEpsilon)
                row["ValueXxx"] = 0f;
            else
                row["ValueXxx"] = record.TiValue;
        }

        static bool _flag;

        /// <summary>
        /// Drops the named table if it exists and creates it again in one batch. Names starting
        /// with # are checked through object_id as tempdb..name, because local temporary tables
        /// live in tempdb. For example, #test1 is checked as tempdb..#test1 and dropped as #test1.
        /// </summary>
        private static void CreateTemporaryTable(SqlConnection connection, string destinationTableName, string createTableStatement)
        {
            string fmtTableName = destinationTableName.StartsWith("#") ? "tempdb.." + destinationTableName : destinationTableName;

            StringBuilder sb = new StringBuilder();
            if (!_flag)
            {
                _flag = true;
            }
            sb.AppendLine(string.Format("if (object_id (N'{0}', N'U') is not null) begin drop table {1} end", fmtTableName, destinationTableName));
            sb.AppendLine(createTableStatement);

            string statement = sb.ToString();
            using (SqlCommand cmd = new SqlCommand(statement, connection))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Bulk-copies a single row holding Utils.MySqlSingleEpsilon into the one-column #test
        /// table. With no column mappings, SqlBulkCopy matches columns by ordinal.
        /// </summary>
        private void button1_Click_1(object sender, EventArgs e)
        {
            DataTable table = new DataTable();
            table.Columns.Add("ValueXxx", typeof(float));

            table.Rows.Add(new object[] { Utils.MySqlSingleEpsilon });

            SqlConnection connection = new SqlConnection(_infr.AppSettings.ConnectionString);
            try
            {
                connection.Open();

                StringBuilder sb = new StringBuilder();
                sb.Append("CREATE TABLE #test");
                sb.AppendLine("([ValueXxx] [real] NOT NULL)");

                CreateTemporaryTable(connection, "#test", sb.ToString());

                SqlBulkCopy bulkCopy = new SqlBulkCopy(connection);
                bulkCopy.DestinationTableName = "#test";
                bulkCopy.WriteToServer(table);
                bulkCopy.Close();
            }
            finally
            {
                connection.Close();
            }
        }

        #endregion
    }
}
