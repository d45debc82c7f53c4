/*
 * Holds one aggregation level's interval as a unit plus a count, with an optional depth and two
 * loaded-range borders, and turns that interval into a TimeSpan. TryInitialize must run before
 * Span is read. It normalizes the interval, rejects unsupported ones, and sets Span through
 * GetComparableSpan only on success.
 */
using System;

namespace QUANOVAN.SqlTags
{
    public class AggrSettings
    {
        public AggrSettings()
        {
        }

        public int Id { get; set; }
        public TimeUnit SpanUnit { get; set; }
        public int SpanValue { get; set; }
        public int? DepthInDays { get; set; }
        public DateTime? LoadedBorder1 { get; set; }
        public DateTime? LoadedBorder2 { get; set; }
        /// <summary>
        /// Stays TimeSpan.Zero until TryInitialize succeeds; nothing else in this class assigns it.
        /// </summary>
        public TimeSpan Span {get; private set; }

        public bool TryInitialize()
        {
            // Only one promotion step is applied per call: 60 sec becomes 1 min and is not then
            // promoted again, 60 min becomes 1 hour, and 24 hours becomes 1 day. Any other value
            // is left unchanged.
            switch (SpanUnit)
            {
                case TimeUnit.Sec:
                    if (SpanValue == 60)
                    {
                        SpanUnit = TimeUnit.Min;
                        SpanValue = 1;
                    }
                    break;
                case TimeUnit.Min:
                    if (SpanValue == 60)
                    {
                        SpanUnit = TimeUnit.Hour;
                        SpanValue = 1;
                    }
                    break;
                case TimeUnit.Hour:
                    if (SpanValue == 24)
                    {
                        SpanUnit = TimeUnit.Day;
                        SpanValue = 1;
                    }
                    break;
            }
            // Seconds and minutes accept any count of at least 1, so 90 sec or 120 min pass. Hour,
            // day and month must be exactly 1, so 2 hours or 48 hours (which is not promoted)
            // return false, as does any unknown unit.
            switch (SpanUnit)
            {
                case TimeUnit.Sec: if (SpanValue < 1) return false; break;
                case TimeUnit.Min: if (SpanValue < 1) return false; break;
                case TimeUnit.Hour: if (SpanValue != 1) return false; break;
                case TimeUnit.Day: if (SpanValue != 1) return false; break;
                case TimeUnit.Month: if (SpanValue != 1) return false; break;
                default: return false;
            }

            Span = GetComparableSpan(SpanUnit, SpanValue);
            return true;
        }

        public static TimeSpan GetComparableSpan(TimeUnit spanUnit, int spanValue)
        {
            switch (spanUnit)
            {
                case TimeUnit.Sec: return new TimeSpan(0, 0, spanValue);
                case TimeUnit.Min: return new TimeSpan(0, spanValue, 0);
                case TimeUnit.Hour: return new TimeSpan(spanValue, 0, 0);
                case TimeUnit.Day: return new TimeSpan(spanValue, 0, 0, 0);

                // Ignores spanValue and uses a fixed 30 days, so this value is only an
                // approximation for comparing spans.
                case TimeUnit.Month: return new TimeSpan(30, 0, 0, 0);

                default:
                    return TimeSpan.Zero;
            }
        }
    }
}
