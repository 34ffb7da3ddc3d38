/*
 * Configures the inherited weekly report to group tasks by project and label each group with the
 * project's name.
 */
namespace MultiTimer.Reports
{
    public class ReportWeeklyProjectTimesheet : WeeklyReport, IReport
    {
        public ReportWeeklyProjectTimesheet(Repository repository, IReportSupport reportSupport)
            : base(repository, reportSupport)
        {
            _getGroupObject = delegate(TasksReport.ReportTask task) { return task.Project; };
            // The key is cast straight to ProjectData to read its name.
            _getGroupName = delegate(object project) { return ((ProjectData)project).Name; };
        }

        public override string ReportName { get { return "Weekly Project Timesheet"; } }
        public override string Description { get { return "How much time did I spend on each project every day"; } }
    }
}
