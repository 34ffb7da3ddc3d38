/*
 * Drops the fraction of a second and keeps the date and Kind, so 10:15:30.750 becomes 10:15:30.
 */
using System;

namespace MultiTimer.Utils
{
    public class DateTimeUtil
    {
        public static DateTime TruncateToSeconds(DateTime source)
        {
            return source.Date + new TimeSpan(source.Hour, source.Minute, source.Second);
        }
    }
}
