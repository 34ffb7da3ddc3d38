/*
 * Defines a weekly-based report that groups time by the task itself, with color widths that drop
 * to zero when colors are hidden.
 */
namespace MultiTimer.Reports
{
	public class ReportDailyTotal : WeeklyReport, IReport
	{
		public ReportDailyTotal(Repository repository, IReportSupport reportSupport)
			: base(repository, reportSupport)
		{
			_getGroupObject = (task) => task;
			_getGroupName = (task) => ((TasksReport.ReportTask)task).Name;
		}

		public override string ReportName { get { return "Daily/Weekly Total Times"; } }
		public override string Description { get { return "How much time did I track every day and every week"; } }

		/// <summary>
		/// When colors are shown, the total of 20 equals the 20 circle plus 0 text, so only the
		/// circle takes space. The text width is 0 either way.
		/// </summary>
		public double ColorTotalWidth { get { return Settings.HideColors ? 0 : 20; } }
		public double ColorCircleWidth { get { return Settings.HideColors ? 0 : 20; } }
		public double ColorTextWidth { get { return Settings.HideColors ? 0 : 0; } }
	}
}
