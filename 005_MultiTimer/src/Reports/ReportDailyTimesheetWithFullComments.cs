/*
 * Variant of ReportDailyTimesheet that changes only the report name, appending " With Full
 * Comments" to the base name.
 */
using LorriNo.Core.DataAccess;

namespace MultiTimer.Reports
{
    public class ReportDailyTimesheetWithFullComments : ReportDailyTimesheet, IReport 
    {
        protected ReportDailyTimesheetWithFullComments(Repository repository, IReportSupport reportSupport) : base(repository, reportSupport) { }
        public override string ReportName { get { return base.ReportName + " With Full Comments"; } }
    }
}
