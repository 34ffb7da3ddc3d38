/*
 * Converts between TimeSpans and text, both for durations in "h:mm:ss" form with hours not capped
 * at 24 and for times of day in 12- or 24-hour form by culture. Parsing reverses the duration
 * format: "26:03:04" becomes 1 day 2:03:04 and prints back the same.
 */
using System;

using System.Globalization;

namespace MultiTimer.Utils
{
    public class TimeSpanStringUtil
    {
        public static string TimeSpanToString(TimeSpan? ts)
        {
            if (ts == null)
                return string.Empty;

            return TimeSpanToString(ts.Value);
        }

        /// <summary>
        /// Days fold into the hour count, so 1.02:03:04 gives "26:03:04". Components print as
        /// absolute values behind one leading sign, so minus ninety minutes gives "-1:30:00";
        /// fractions of a second are dropped.
        /// </summary>
        public static string TimeSpanToString(TimeSpan ts)
        {
            return 
                (ts < TimeSpan.Zero ? "-" : string.Empty) +
                ((int)Math.Truncate(Math.Abs(ts.TotalHours))).ToString() + ":" +
                Math.Abs(ts.Minutes).ToString("00") + ":" +
                Math.Abs(ts.Seconds).ToString("00");
        }

        /// <summary>
        /// One part means hours and two mean hours:minutes. Minutes and seconds are not
        /// range-checked, so "1:90" is 2:30:00. Empty input throws at str[0], more than three parts
        /// throws FormatException, and non-numeric parts throw from int.Parse.
        /// </summary>
        public static TimeSpan ParseTimeSpan(string str)
        {
            int sign = 1;

            str = str.Trim();

            if (str[0] == '-')
            {
                sign = -1;
                str = str.Substring(1);
            }

            string[] parts = str.Split(':');
            if (parts.Length > 3)
                throw new FormatException();

            int hours = int.Parse(parts[0]);
            int minutes = parts.Length > 1 ? int.Parse(parts[1]) : 0;
            int seconds = parts.Length == 3 ? int.Parse(parts[2]) : 0;

            int days = hours / 24;
            hours %= 24;

            return new TimeSpan(sign * days, sign * hours, sign * minutes, sign * seconds);
        }

        public static string TimeOfDayToString(TimeSpan? ts, CultureInfo culture)
        {
            if (ts == null)
                return string.Empty;

            int hours = (int)Math.Truncate(ts.Value.TotalHours);
            string suffix = "";

            // A lowercase h in the long time pattern marks a 12-hour culture: 0:05 prints
            // "12:05:00 AM", 12:30 "12:30:00 PM" and 13:00 "1:00:00 PM". Otherwise the hours print
            // as they are, with no designator.
            if (culture.DateTimeFormat.LongTimePattern.Contains("h"))
            {
                if (hours > 11)
                {
                    hours = hours == 12 ? 12 : hours - 12;
                    suffix = " " + culture.DateTimeFormat.PMDesignator;
                }
                else
                {
                    if (hours == 0)
                        hours = 12;

                    suffix = " " + culture.DateTimeFormat.AMDesignator;
                }
            }

            return hours.ToString() + ":" +
                ts.Value.Minutes.ToString("00") + ":" +
                ts.Value.Seconds.ToString("00") + suffix;
        }

        /// <summary>
        /// Accepts any text DateTime.Parse reads in the given culture; the date part is discarded,
        /// and bad input throws FormatException.
        /// </summary>
        public static TimeSpan ParseTimeOfDay(string value, CultureInfo culture)
        {
            DateTime dt = DateTime.Parse(value, culture);

            return dt.TimeOfDay;
        }
    }
}
