using System;

using System.Data;
using System.Data.SqlClient;

namespace QUANOVAN.SqlTags
{
    public class LoaderTargetTi : LoaderTarget
    {
        public LoaderTargetTi()
        {
            this.ShortTableName = "TagsTI";
            this.FullTableName = "dbo.TagsTI";
            this.UITableName = "[TagsTI]";
        }

        protected override void InitializeCore(TargetOptions options)
        {
            base.InitializeCore(options);
            // TI values are stored as float; this supplies the "Value" column the base mapping
            // expects.
            Table.Columns.Add("Value", typeof(float));
        }

        protected override void FillRow(DataRow row, int fileId, InFileRecord record)
        {
            base.FillRow(row, fileId, record);
            // Magnitudes below this threshold, including denormals, are stored as exact zero; sign
            // is dropped.
            if (Math.Abs(record.TiValue) < Utils.MySqlSingleEpsilon)
            {
                // NOTE: conditional used to avoid protential problems with numbers represent as denormalized
                // however this not require, because target types float(24) and float(53) do not support denormalized numbers
                row["Value"] = 0.0f;
            }
            else
            {
                row["Value"] = record.TiValue;
            }
        }
    }
}
