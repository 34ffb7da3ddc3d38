/*
 * Defines a daily report that groups tracked time by the task itself and names each group after
 * that task. It also exposes color column widths that drop to zero when colors are hidden.
 */
namespace MultiTimer.Reports
{
	public class ReportDailyDetailTimesheet : DailyReport, IReport
	{
		public ReportDailyDetailTimesheet(Repository repository, IReportSupport reportSupport)
			: base(repository, reportSupport)
		{
			_getGroupObject = (task) => task;
			// The cast to TasksReport.ReportTask fits the key delegate above, which returns the
			// task unchanged.
			_getGroupName = (task) => ((TasksReport.ReportTask)task).Name;
		}

		public override string ReportName { get { return "Daily Detailed Timesheet"; } }
		public override string Description { get { return "How much time did I spend on each task every day"; } }

		/// <summary>
		/// With colors shown, the total of 120 equals the 20 circle plus the 100 text width.
		/// </summary>
		public double ColorTotalWidth { get { return Settings.HideColors ? 0 : 120; } }
		public double ColorCircleWidth { get { return Settings.HideColors ? 0 : 20; } }
		public double ColorTextWidth { get { return Settings.HideColors ? 0 : 100; } }
		public bool ColorsVisible { get { return !Settings.HideColors; } }
	}
}
