namespace LorriNo.Wpf.Reports.Globalization
{
    /// <summary>
    /// The time and formatting reports use: the current culture's.
    /// </summary>
    public static class ReportGlobalization
    {
        private static readonly IReportGlobalizationProvider _provider = new CurrentCultureProvider();

        public static IReportGlobalizationProvider Provider
        {
            get { return _provider; }
        }
    }
}
