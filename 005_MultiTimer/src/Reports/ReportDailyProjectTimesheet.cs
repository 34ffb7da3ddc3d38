/*
 * Configures the inherited daily report to group tasks by project, naming each group after the
 * project.
 */
namespace MultiTimer.Reports
{
    class ReportDailyProjectTimesheet : DailyReport, IReport
    {
        public ReportDailyProjectTimesheet(Repository repository, IReportSupport reportSupport)
            : base(repository, reportSupport)
        {
            _getGroupObject = delegate(TasksReport.ReportTask task) { return task.Project; };
            // Tasks without a project share one null key, shown as "(none)"; any other key is cast
            // to ProjectData.
            _getGroupName = delegate(object project) { return project == null ? "(none)" : ((ProjectData)project).Name; };
        }

        public override string ReportName { get { return "Daily Project Timesheet"; } }
        public override string Description { get { return "How much time did I spend on each project every day"; } }
    }
}
