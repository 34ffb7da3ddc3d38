using System;

namespace LorriNo.Wpf.Reports.Globalization
{
    public interface IReportGlobalizationProvider
    {
        DateTime LocalNow { get; }

        /// <summary>
        /// False when the provider leaves the value to the current culture.
        /// </summary>
        bool ToDisplayString(object value, out string str);
    }
}
