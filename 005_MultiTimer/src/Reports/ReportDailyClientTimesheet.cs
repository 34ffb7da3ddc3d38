/*
 * Configures the inherited daily report to group tasks by client, naming each group after the
 * client.
 */
namespace MultiTimer.Reports
{
    class ReportDailyClientTimesheet : DailyReport, IReport
    {
        public ReportDailyClientTimesheet(Repository repository, IReportSupport reportSupport)
            : base(repository, reportSupport)
        {
            _getGroupObject = delegate(TasksReport.ReportTask task) { return task.Client; };
            // Tasks without a client share one null key, shown as "(none)"; any other key is cast
            // to ClientData.
            _getGroupName = delegate(object client) { return client == null ? "(none)" : ((ClientData)client).Name; };
        }

        public override string ReportName { get { return "Daily Client Timesheet"; } }
        public override string Description { get { return "How much time did I spend on each client every day"; } }
    }
}
