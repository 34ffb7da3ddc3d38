using System;

namespace LorriNo.Wpf.Reports.Markup
{
    /// <summary>
    /// A report template or binding expression that can't be understood.
    /// </summary>
    public class ReportMarkupException : Exception
    {
        public ReportMarkupException(string message) : base(message)
        {
        }
    }
}
