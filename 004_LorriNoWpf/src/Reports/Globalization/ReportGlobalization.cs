namespace LorriNo.Wpf.Reports.Globalization
{
    /// <summary>
    /// The time and formatting reports use; the current culture unless the program sets another.
    /// </summary>
    public static class ReportGlobalization
    {
        private static IReportGlobalizationProvider _provider = new CurrentCultureProvider();

        public static IReportGlobalizationProvider Provider
        {
            get { return _provider; }
            set { _provider = value; }
        }
    }
}
