using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace QUANOVAN.SqlTags
{
    /// <summary>
    /// One aggregation level made from an AggrDef row. Its periods are those of AggregatorTaskX's
    /// SQL bucket expressions: N seconds restarting every minute, N minutes restarting every hour,
    /// whole hours and whole days. Its rows live in the table GetTableName(Id).
    /// </summary>
    public class AggregatorDomain : IAggregationSource
    {
        public static string GetTableName(int id)
        {
            return "TagsAggr" + id;
        }

        public static string GetFullSqlTableName(int id)
        {
            return "dbo." + GetTableName(id);
        }

        public int Id { get; private set; }
        public TimeUnit SpanUnit { get; private set; }
        public int SpanValue { get; private set; }
        public int? DepthInDays { get; private set; }
        public DateTime? LoadedBorder1 { get; set; }
        public DateTime? LoadedBorder2 { get; set; }

        /// <summary>
        /// The finer level this one is fed from, or the loader's LoaderDomain (Id 0, dbo.TagsTI).
        /// </summary>
        public IAggregationSource AggregationSource { get; private set; }

        public string GroupString
        {
            get { return string.Format("{0} {1}", SpanValue, Utils.SerializeTimeUnit(SpanUnit)); }
        }

        /// <summary>
        /// Takes the row's values and picks the source: the coarsest accepted level whose periods
        /// nest in this one's. Returns false for a unit this class does not build, or for seconds
        /// or minutes of 60 and more, which the SQL bucket expressions can't make.
        /// </summary>
        public virtual bool Assign(AggrSettings settings, List<AggregatorDomain> accepted)
        {
            switch (settings.SpanUnit)
            {
                case TimeUnit.Sec:
                case TimeUnit.Min:
                    if (settings.SpanValue < 1 || settings.SpanValue >= 60)
                        return false;
                    break;
                case TimeUnit.Hour:
                case TimeUnit.Day:
                    break;
                default:
                    return false;
            }
            AssignCore(settings, accepted);
            return true;
        }

        protected void AssignCore(AggrSettings settings, List<AggregatorDomain> accepted)
        {
            Id = settings.Id;
            SpanUnit = settings.SpanUnit;
            SpanValue = settings.SpanValue;
            DepthInDays = settings.DepthInDays;
            LoadedBorder1 = settings.LoadedBorder1;
            LoadedBorder2 = settings.LoadedBorder2;

            AggregationSource = AppInfrastructureBase.Instance.LoaderDomain;
            foreach (var finer in accepted)
            {
                if (finer.SpanUnit < SpanUnit || (finer.SpanUnit == SpanUnit && SpanValue % finer.SpanValue == 0))
                    AggregationSource = finer;
            }
        }

        /// <summary>
        /// The start of the period that holds dt.
        /// </summary>
        protected virtual DateTime GetPeriodStart(DateTime dt)
        {
            switch (SpanUnit)
            {
                case TimeUnit.Sec:
                    return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second - dt.Second % SpanValue);
                case TimeUnit.Min:
                    return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute - dt.Minute % SpanValue, 0);
                case TimeUnit.Hour:
                    return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0);
                default:
                    return dt.Date;
            }
        }

        /// <summary>
        /// The start of the period after the one that starts at periodStart; the last period of a
        /// minute (or hour) ends with it.
        /// </summary>
        protected virtual DateTime GetNextPeriodStart(DateTime periodStart)
        {
            switch (SpanUnit)
            {
                case TimeUnit.Sec:
                    {
                        DateTime next = periodStart.AddSeconds(SpanValue);
                        return next.Minute != periodStart.Minute ? next.AddSeconds(-next.Second) : next;
                    }
                case TimeUnit.Min:
                    {
                        DateTime next = periodStart.AddMinutes(SpanValue);
                        return next.Hour != periodStart.Hour ? next.AddMinutes(-next.Minute) : next;
                    }
                case TimeUnit.Hour:
                    return periodStart.AddHours(1);
                default:
                    return periodStart.AddDays(1);
            }
        }

        /// <summary>
        /// dt moved up to a period start: itself when it is one.
        /// </summary>
        public DateTime GetBorderForward(DateTime dt)
        {
            DateTime start = GetPeriodStart(dt);
            return start == dt ? dt : GetNextPeriodStart(start);
        }

        /// <summary>
        /// dt moved down to a period start.
        /// </summary>
        public DateTime GetBorderBack(DateTime dt)
        {
            return GetPeriodStart(dt);
        }

        public ITask CreateTask(DataProcess dataProcess)
        {
            return new AggregatorTaskX(this, dataProcess);
        }

        /// <summary>
        /// Deletes the rows older than DepthInDays as LoaderDomain does for its tables; no depth
        /// keeps every row.
        /// </summary>
        public void TruncateOldData(SqlConnection connection)
        {
            if (DepthInDays.HasValue)
                LoaderDomain.TruncateOldData(connection, DepthInDays.Value, GetFullSqlTableName(Id), "Border1");
        }
    }
}
