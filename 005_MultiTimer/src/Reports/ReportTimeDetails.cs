/*
 * Timesheet report over all activity that keeps the inherited task loading. It exposes two column
 * widths that drop from 100 to 0 when TotalTimeOnly or HideColors is set.
 */
using LorriNo.Core.DataAccess;

namespace MultiTimer.Reports
{
    public class ReportTimeDetails : TasksReport, IReport 
    {
        public override string ReportName { get { return "Timesheet Report"; } }
        public override string Description { get { return "Show all activity in the selected time range"; } }

        public double SinceResetWidth { get { return Settings.TotalTimeOnly ? 0 : 100; } }
        public double ColorWidth { get { return Settings.HideColors ? 0 : 100; } }

        protected ReportTimeDetails(Repository repository, IReportSupport reportSupport) : base(repository, reportSupport) { }
    }
}
