/*
 * Holds the bulk batch size, main loop delay and an hourly logging schedule; LogNextTime sits on
 * whole-hour boundaries and ForwardLogNextTime moves it on once it is due.
 */
using System;

namespace QUANOVAN.SqlTags
{
    public class DataProcessSettings
    {
        public int BulkRowCount { get; set; }
        public int MainCycleSleepInMs { get; set; }

        public bool LogIntervalEnabled { get; set; }
        public int LogIntervalInHours { get; set; }
        public DateTime LogNextTime { get; set; }

        public void InitializeLogNextTime()
        {
            DateTime now = DateTime.Now;
            LogNextTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
        }

        public void ForwardLogNextTime()
        {
            int hoursInterval = LogIntervalInHours;
            // A zero or negative interval counts as one hour so that the stepping loop below
            // always advances.
            if (hoursInterval <= 0) hoursInterval = 1;

            DateTime nowTime = DateTime.Now;
            DateTime nextTime = this.LogNextTime;

            // A time not yet reached, or one missed by more than two intervals, resets to the
            // start of the current hour; otherwise it steps by whole intervals past now, e.g.
            // interval 1, next 10:00, now 11:30 gives 12:00.
            if (nextTime >= nowTime)
            {
                InitializeLogNextTime();
            }
            else if (nowTime.Subtract(nextTime).TotalHours > 2 * hoursInterval)
            {
                InitializeLogNextTime();
            }
            else
            {
                while (nextTime <= DateTime.Now)
                    nextTime = nextTime.AddHours(hoursInterval);
                this.LogNextTime = nextTime;
            }

        }

    }
}
