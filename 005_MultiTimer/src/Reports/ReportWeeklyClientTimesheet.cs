/*
 * Configures the inherited weekly report to group tasks by client and label each group with the
 * client's name.
 */
namespace MultiTimer.Reports
{
    public class ReportWeeklyClientTimesheet : WeeklyReport, IReport
    {
        public ReportWeeklyClientTimesheet(Repository repository, IReportSupport reportSupport)
            : base(repository, reportSupport)
        {
            _getGroupObject = delegate(TasksReport.ReportTask task) { return task.Client; };
            // The key is cast straight to ClientData to read its name.
            _getGroupName = delegate(object client) { return ((ClientData)client).Name; };
        }

        public override string ReportName { get { return "Weekly Client Timesheet"; } }
        public override string Description { get { return "How much time did I spend on each client every day"; } }
    }
}
