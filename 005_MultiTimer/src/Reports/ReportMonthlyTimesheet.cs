/*
 * Defines three monthly reports that differ only in how tasks are grouped: by the task, by its
 * client or by its project. Each sets a key delegate and a matching name delegate on the shared
 * MonthlyReport fields. Only the per-task report exposes color widths, which drop to zero when
 * colors are hidden.
 */
namespace MultiTimer.Reports
{
	public class ReportMonthlyTimesheet : MonthlyReport, IReport
	{
		public ReportMonthlyTimesheet(Repository repository, IReportSupport reportSupport)
			: base(repository, reportSupport)
		{
			_getGroupObject = (task) => task;
			_getGroupName = (task) => ((TasksReport.ReportTask)task).Name;
		}

		public override string ReportName { get { return "Monthly Timesheet"; } }
		public override string Description { get { return "How much time did I spend on each task every month"; } }

		/// <summary>
		/// When colors are shown, the total of 120 is the 20 circle plus the 100 text width.
		/// </summary>
		public double ColorTotalWidth { get { return Settings.HideColors ? 0 : 120; } }
		public double ColorCircleWidth { get { return Settings.HideColors ? 0 : 20; } }
		public double ColorTextWidth { get { return Settings.HideColors ? 0 : 100; } }
	}

	public class ReportMonthlyClientTimesheet : MonthlyReport, IReport
	{
		public ReportMonthlyClientTimesheet(Repository repository, IReportSupport reportSupport)
			: base(repository, reportSupport)
		{
			_getGroupObject = (task) => task.Client;
			// A task with no client gives a null key, labeled "(none)". Any other key is cast to
			// ClientData.
			_getGroupName = (client) => client == null ? "(none)" : ((ClientData)client).Name;
		}

		public override string ReportName { get { return "Monthly Client Timesheet"; } }
		public override string Description { get { return "How much time did I spend on each client every month"; } }
	}

	public class ReportMonthlyProjectTimesheet : MonthlyReport, IReport
	{
		public ReportMonthlyProjectTimesheet(Repository repository, IReportSupport reportSupport)
			: base(repository, reportSupport)
		{
			_getGroupObject = (task) => task.Project;
			// Null projects share one "(none)" group. Other keys are cast to ProjectData.
			_getGroupName = (project) => project == null ? "(none)" : ((ProjectData)project).Name;
		}

		public override string ReportName { get { return "Monthly Project Timesheet"; } }
		public override string Description { get { return "How much time did I spend on each project every month"; } }
	}
}
