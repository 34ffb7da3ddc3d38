/*
 * Converts durations to and from h:mm[:ss] text, where hours are totals and never wrap into days.
 * It also formats a time of day in 12-hour or 24-hour form according to the culture's short time
 * pattern, and parses one through DateTime.Parse. A null TimeSpan input formats as an empty
 * string.
 */
using System;

namespace LorriNo.Core.Utils
{
    public class TimeSpanStringUtil
    {
        public static string TimeSpanToString(TimeSpan? nts, bool hideSeconds)
        {
            if (nts == null) return string.Empty;
            TimeSpan ts = (TimeSpan) nts;

            // For example, minus one day, 2 hours and 5 minutes has TotalHours of -26.08, so the
            // result is "-26:05:00", or "-26:05" when hideSeconds is set and the seconds are zero.
            return (ts < TimeSpan.Zero ? "-" : string.Empty) +
                   ((int) Math.Truncate(Math.Abs(ts.TotalHours))).ToString() + ":" +
                   Math.Abs(ts.Minutes).ToString("00") +
                   ((hideSeconds && Math.Abs(ts.Seconds) < 1) ? string.Empty : ":" + Math.Abs(ts.Seconds).ToString("00"));
        }

        public static string TimeSpanToString(TimeSpan? ts)
        {
            return TimeSpanToString(ts, false);
        }

        public static TimeSpan ParseTimeSpan(string str)
        {
            int mult = 1;
            str = str.Trim();
            // Trimmed empty input throws IndexOutOfRangeException here; minutes and seconds are
            // not range-checked, so "1:90" becomes 2:30 once TimeSpan normalizes it.
            if (str[0] == '-')
            {
                mult = -1;
                str = str.Substring(1);
            }

            string[] parts = str.Split(':');
            if (parts.Length > 3)
                throw new FormatException();

            int h = int.Parse(parts[0]);
            int m = parts.Length > 1 ? int.Parse(parts[1]) : 0;
            int s = parts.Length == 3 ? int.Parse(parts[2]) : 0;

            // Hours are split into days because the constructor is given days separately: "-26:05"
            // gives d=1 and h=2, which is TimeSpan(-1,-2,-5,0).
            int d = h/24;
            h = h%24;

            return new TimeSpan(mult*d, mult*h, mult*m, mult*s);
        }
        
        public static string TimeOfDayToString(TimeSpan? ts, System.Globalization.CultureInfo culture)
        {
            return TimeOfDayToString(ts, false, culture);
        }

        public static string TimeOfDayToString(TimeSpan? ts, bool hideSeconds, System.Globalization.CultureInfo culture)
        {
            if (ts == null) return string.Empty;
            TimeSpan value = (TimeSpan)ts;

            int hours = (int)Math.Truncate(value.TotalHours);
            string ampmString = "";

            // A lowercase h, as in "h:mm tt", marks a 12-hour pattern, while 24-hour patterns use
            // H.
            if (culture.DateTimeFormat.ShortTimePattern.Contains("h")) //It is 12hour time format
            {
            
                // So 13:05 prints as 1:05 PM, 12:30 as 12:30 PM, and 0:30 as 12:30 AM.
                if (hours > 11) //It is already PM
                {
                    hours = hours == 12 ? 12 : hours - 12;
                    ampmString = " " + culture.DateTimeFormat.PMDesignator;
                }
                else
                {
                    if (hours == 0)
                    {
                        hours = 12;
                        ampmString = " " + culture.DateTimeFormat.AMDesignator;
                    }
                    else
                    {
                        ampmString = " " + culture.DateTimeFormat.AMDesignator;
                    }
                }

            }

            return hours + ":" + ts.Value.Minutes.ToString("00") + ((hideSeconds && ts.Value.Seconds == 0) ? "" : ":" + ts.Value.Seconds.ToString("00")) + ampmString;
        }

        public static TimeSpan ParseTimeOfDay(string value, System.Globalization.CultureInfo culture)
        {
            return DateTime.Parse(value, culture).TimeOfDay;
        }

    }
}
