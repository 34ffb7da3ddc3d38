/*
 * Makes the inherited daily report group by the task itself, one row per task named after it, with
 * widths for the colour columns.
 */
using System.Windows.Controls;

namespace MultiTimer.Reports
{
    public class ReportDailyTimesheet : DailyReport, IReport
    {
        public ReportDailyTimesheet(Repository repository, IReportSupport reportSupport)
            : base(repository, reportSupport)
        {
            _getGroupObject = delegate(TasksReport.ReportTask task) { return task; };
            _getGroupName = delegate(object task) { return ((TasksReport.ReportTask)task).Name; };
        }

        public override string ReportName { get { return "Daily Timesheet"; } }
        public override string Description { get { return "How much time did I spend on each task every day"; } }
        /// <summary>
        /// When Settings.HideColors is set every width is 0; otherwise the total of 120 equals the
        /// circle's 20 plus the text's 100.
        /// </summary>
        public double ColorTotalWidth { get { return Settings.HideColors ? 0 : 120; } }
        public double ColorCircleWidth { get { return Settings.HideColors ? 0 : 20; } }
        public double ColorTextWidth { get { return Settings.HideColors ? 0 : 100; } }
    }
}
