/*
 * Loads records into dbo.TagsTS, extending the base row with a byte Value and a short S2 taken
 * from each record's TsValue and S2.
 */
using System.Data;
using System.Data.SqlClient;

namespace QUANOVAN.SqlTags
{
    public class LoaderTargetTs : LoaderTarget
    {
        public LoaderTargetTs()
        {
            this.ShortTableName = "TagsTS";
            this.FullTableName = "dbo.TagsTS";
            this.UITableName = "[TagsTS]";
        }

        protected override void InitializeCore(TargetOptions options)
        {
            base.InitializeCore(options);
            Table.Columns.Add("Value", typeof(byte));
            Table.Columns.Add("S2", typeof(short));
        }

        protected override void ConfigureBulkCopy(SqlBulkCopy bulkCopy)
        {
            base.ConfigureBulkCopy(bulkCopy);
            // S2 needs its own mapping because the base class maps only its shared columns plus
            // Value.
            bulkCopy.ColumnMappings.Add("S2", "S2");
        }

        protected override void FillRow(DataRow row, int fileId, InFileRecord record)
        {
            base.FillRow(row, fileId, record);
            row["Value"] = record.TsValue;
            row["S2"] = (short)record.S2;
        }
    }
}
