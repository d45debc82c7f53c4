using System;
using System.Collections.Generic;

namespace QUANOVAN.SqlTags
{
    /// <summary>
    /// The level of calendar months: each period starts at midnight on the first of a month.
    /// </summary>
    public class MonthAggregatorDomain : AggregatorDomain
    {
        public override bool Assign(AggrSettings settings, List<AggregatorDomain> accepted)
        {
            if (settings.SpanUnit != TimeUnit.Month)
                return false;
            AssignCore(settings, accepted);
            return true;
        }

        protected override DateTime GetPeriodStart(DateTime dt)
        {
            return new DateTime(dt.Year, dt.Month, 1);
        }

        protected override DateTime GetNextPeriodStart(DateTime periodStart)
        {
            return periodStart.AddMonths(1);
        }
    }
}
