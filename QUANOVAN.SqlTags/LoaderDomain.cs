/*
 * Acts as the aggregation source for the loading stage. It has a fixed Id of 0, holds the current
 * file's loading state and borders, and creates LoaderTask instances. TruncateOldData purges the
 * TagsTI and TagsTS tables using the depths from AppSettings. It shares a static overload, which
 * aggregation levels also call, that deletes rows older than a border and logs the count and
 * elapsed time.
 */
using System;
using System.Data.SqlClient;

namespace QUANOVAN.SqlTags
{
    public class LoaderDomain : IAggregationSource
    {
        public LoaderDomain()
        {
        }

        public ulong? LoadingFileId { get; set; }
        public LoadingFileStage LoadingFileStage { get; set; }
        public DateTime? LoadingFileDtMin { get; set; }
        public DateTime? LoadingFileDtMax { get; set; }

        #region IAggregationSource Members

        /// <summary>
        /// Explicit implementation: the Id is only visible through IAggregationSource and is always
        /// 0.
        /// </summary>
        int IAggregationSource.Id { get { return 0; } }
        public DateTime? LoadedBorder1 { get; set; }
        public DateTime? LoadedBorder2 { get; set; }

        public ITask CreateTask(DataProcess dataProcess)
        {
            var task = new LoaderTask(this, dataProcess);
            return task;
        }

        /// <summary>
        /// Purges TI before TS on the caller's connection, which must already be open for
        /// ExecuteNonQuery. Each table is skipped when its depth is 0 or less.
        /// </summary>
        public void TruncateOldData(SqlConnection connection)
        {
            var ai = AppInfrastructureBase.Instance;
            TruncateOldData(connection, ai.AppSettings.TruncateTiDepthInDays, "dbo.TagsTI", "Dt");
            TruncateOldData(connection, ai.AppSettings.TruncateTsDepthInDays, "dbo.TagsTS", "Dt");
        }

        /// <summary>
        /// Deletes the rows of the table whose dateColumn is older than the depth; aggregation
        /// levels purge their tables through this too.
        /// </summary>
        internal static void TruncateOldData(SqlConnection connection, int depthInDays, string fullSqlTableName, string dateColumn)
        {
            // A depth of zero or less disables truncation for this table.
            if (depthInDays <= 0)
                return;

            var t0 = DateTime.Now;
            var ai = AppInfrastructureBase.Instance;

            var yesterday = DateTime.Today;
            yesterday = yesterday.AddDays(-1);
            // The border is counted back from yesterday's midnight. If today is day D, a depth of
            // 7 puts the border at midnight of D-8, and every row dated before it is deleted.
            var border = yesterday.AddDays(-depthInDays);
            // Table and column names are concatenated into the SQL text, so they must be valid SQL
            // names. Only the border is passed as a parameter.
            var exactSql = "DELETE " + fullSqlTableName + " WHERE " + dateColumn + " < @border";
            var cmd = new SqlCommand(exactSql, connection)
                          {
                              CommandTimeout = ai.AppSettings.CommandTimeoutInSec
                          };
            var prm = cmd.Parameters.Add("@border", System.Data.SqlDbType.DateTime);
            prm.Value = border;
            var rowsAffected = cmd.ExecuteNonQuery();
            var t1 = DateTime.Now;
            // Elapsed wall-clock time for the delete, reported in the log line below.
            var s = t1.Subtract(t0);

            ai.LogService.Write(
                MessageType.Information,
                OutputType.ConsoleAndFile,
                string.Format("{0} truncated {1} rows, timespan={2}", fullSqlTableName, rowsAffected, s)
                );
        }

        #endregion

    }
}
