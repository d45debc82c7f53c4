/*
 * Holds three plain settings for truncation: a start hour and two depths in days. The properties
 * only store and return values, with no validation or defaults beyond zero.
 */
namespace QUANOVAN.SqlTags
{
    public class ExtraDataProcessSettings
    {
        /// <summary>
        /// Stored as a byte, so it cannot go below 0 or above 255, but nothing here keeps it within
        /// the hours of a day.
        /// </summary>
        byte _truncateStartHour;
        public byte TruncateStartHour
        {
            get
            {
                return _truncateStartHour;
            }
            set
            {
                _truncateStartHour = value;
            }
        }

        int _truncateTsDepthInDays;
        public int TruncateTsDepthInDays
        {
            get
            {
                return _truncateTsDepthInDays;
            }
            set
            {
                _truncateTsDepthInDays = value;
            }
        }

        int _truncateTiDepthInDays;
        public int TruncateTiDepthInDays
        {
            get
            {
                return _truncateTiDepthInDays;
            }

            set
            {
                _truncateTiDepthInDays = value;
            }
        }
    }
}
