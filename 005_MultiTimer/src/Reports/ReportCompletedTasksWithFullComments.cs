/*
 * Same report as ReportCompletedTasks, except that " With Full Comments" is appended to the report
 * name; nothing else is changed.
 */
using LorriNo.Core.DataAccess;

namespace MultiTimer.Reports
{
    public class ReportCompletedTasksWithFullComments : ReportCompletedTasks, IReport 
    {
        protected ReportCompletedTasksWithFullComments(Repository repository, IReportSupport reportSupport) : base(repository, reportSupport) { }
        public override string ReportName { get { return base.ReportName + " With Full Comments"; } }
    }
}
