/*
 * Subclass of ReportTimeDetails whose only change is the report name, which becomes the base name
 * plus " With Full Comments".
 */
using LorriNo.Core.DataAccess;

namespace MultiTimer.Reports
{
    public class ReportTimesheetWithFullComments : ReportTimeDetails, IReport 
    {
        protected ReportTimesheetWithFullComments(Repository repository, IReportSupport reportSupport) : base(repository, reportSupport) { }
        public override string ReportName { get { return base.ReportName + " With Full Comments"; } }
    }
}
