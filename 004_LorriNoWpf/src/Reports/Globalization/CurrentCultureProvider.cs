/*
 * Fallback globalization provider that reports the local clock time and formats values with the
 * current culture. It always returns true, so callers always get a string.
 */
using System;
using System.Globalization;

namespace LorriNo.Wpf.Reports.Globalization
{
    public class CurrentCultureProvider:IReportGlobalizationProvider
    {
        public DateTime LocalNow
        {
            get
            {
                return DateTime.Now;
            }
        }

        public bool ToDisplayString(object value, out string str)
        {
            str = Convert.ToString(value, CultureInfo.CurrentCulture);
            return true;
        }
    }
}
