/*
 * Converts time units to and from their text names and formats TimeSpan values for display,
 * choosing the units by the span's size.
 */
using System;

namespace QUANOVAN.SqlTags
{
    public static class Utils
    {
        public const float MySqlSingleEpsilon = (float)7.350273E-38;

        /// <summary>
        /// Null, empty or whitespace input gives Unknown. The input is trimmed, lower-cased and
        /// matched exactly; failing that, prefixes are tried, so minutes maps to Min, months to
        /// Month and hours to Hour, while seconds or days fall through to Unknown.
        /// </summary>
        public static TimeUnit DeserializeTimeUnit(string value)
        {
            if (value == null)
                return TimeUnit.Unknown;

            value = value.Trim().ToLower();

            if (value == "")
                return TimeUnit.Unknown;

            switch (value)
            {
                case "sec":
                    return TimeUnit.Sec;
                case "min":
                    return TimeUnit.Min;
                case "hour":
                    return TimeUnit.Hour;
                case "day":
                    return TimeUnit.Day;
                case "month":
                    return TimeUnit.Month;
            }

            if (value.StartsWith("min"))
                return TimeUnit.Min;

            if (value.StartsWith("mon"))
                return TimeUnit.Month;

            if (value.StartsWith("h"))
                return TimeUnit.Hour;

            return TimeUnit.Unknown;
        }

        /// <summary>
        /// Inverse of the exact names DeserializeTimeUnit accepts; Unknown and any other value give
        /// null.
        /// </summary>
        public static string SerializeTimeUnit(TimeUnit unit)
        {
            switch (unit)
            {
                case TimeUnit.Sec:
                    return "sec";
                case TimeUnit.Min:
                    return "min";
                case TimeUnit.Hour:
                    return "hour";
                case TimeUnit.Day:
                    return "day";
                case TimeUnit.Month:
                    return "month";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Short Russian labels for display; any other unit gives null.
        /// </summary>
        public static string ToDisplay(TimeUnit unit)
        {
            switch (unit)
            {
                case TimeUnit.Sec:
                    return "сек";
                case TimeUnit.Min:
                    return "мин";
                case TimeUnit.Hour:
                    return "час";
                case TimeUnit.Day:
                    return "день";
                case TimeUnit.Month:
                    return "месяц";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Shows the two largest units that fit and drops the rest: 75.5 seconds gives 01 min 15
        /// sec, losing the milliseconds. Spans of a day or more use TimeSpan's default text.
        /// </summary>
        public static string SmartFormat(this TimeSpan value)
        {
            if (value.TotalSeconds < 1)
                return String.Format("{0:000} ms", value.Milliseconds);

            if (value.TotalMinutes < 1)
                return String.Format("{0:00} sec {1:000} ms", value.Seconds, value.Milliseconds);

            if (value.TotalHours < 1)
                return String.Format("{0:00} min {1:00} sec", value.Minutes, value.Seconds);

            if (value.TotalDays < 1)
                return String.Format("{0:00} h {1:00} min", value.Hours, value.Minutes);

            return value.ToString();
        }

        /// <summary>
        /// Spans under a day give hours, minutes, seconds and milliseconds, so 1 h 2 min 3.004 s
        /// gives 01:02:03.004. Longer spans use the default TimeSpan text, which adds days.
        /// </summary>
        public static string Format(TimeSpan value)
        {
            if (value.TotalDays < 1)
                return String.Format("{0:00}:{1:00}:{2:00}.{3:000}", value.Hours, value.Minutes, value.Seconds, value.Milliseconds);

            return value.ToString();
        }

        /// <summary>
        /// Like Format but omits leading zero units and does not pad minutes or hours: 90.25
        /// seconds gives 1 min 30.250.
        /// </summary>
        public static string ShortFormat(TimeSpan value)
        {
            if (value.TotalMinutes < 1)
                return String.Format("{0:00}.{1:000}", value.Seconds, value.Milliseconds);

            if (value.TotalHours < 1)
                return String.Format("{0} min {1:00}.{2:000}", value.Minutes, value.Seconds, value.Milliseconds);

            if (value.TotalDays < 1)
                return String.Format("{0} h {1} min {2:00}.{3:000}", value.Hours, value.Minutes, value.Seconds, value.Milliseconds);

            return value.ToString();
        }
    }
}
