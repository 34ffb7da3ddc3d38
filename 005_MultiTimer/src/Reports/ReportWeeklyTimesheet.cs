/*
 * Makes the inherited weekly report group by the task object itself, one row named per task, and
 * supplies colour-column widths.
 */
using System.Windows.Threading;
using System.Windows.Controls;

namespace MultiTimer.Reports
{
    public class ReportWeeklyTimesheet : WeeklyReport, IReport
    {
        public ReportWeeklyTimesheet(Repository repository, IReportSupport reportSupport)
            : base(repository, reportSupport)
        {
            _getGroupObject = delegate(TasksReport.ReportTask task) { return task; };
            _getGroupName = delegate(object task) { return ((TasksReport.ReportTask)task).Name; };
        }

        public override string ReportName { get { return "Weekly Timesheet"; } }
        public override string Description { get { return "How much time did I spend on each task every day"; } }
        
        /// <summary>
        /// With colours shown, the total and circle widths are both 17 and the text width is 0, so
        /// only the circle takes room; with colours hidden every width is 0.
        /// </summary>
        public double ColorTotalWidth { get { return Settings.HideColors ? 0 : 17; } }
        public double ColorCircleWidth { get { return Settings.HideColors ? 0 : 17; } }
        public double ColorTextWidth { get { return Settings.HideColors ? 0 : 0; } }
    }
}
