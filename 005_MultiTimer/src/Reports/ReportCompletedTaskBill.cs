/*
 * Lists tasks completed in the time range with their time and billing value, reusing TasksReport's
 * layout. LoadTasks takes tasks from ReportCompletedTasks.LoadCompletedTasks, and activations are
 * not filtered by time.
 */
namespace MultiTimer.Reports
{
	using System.Collections.Generic;
	using System.Xml.Serialization;

	public class ReportCompletedTaskBill : TasksReport, IReport
	{
		public override string ReportName
		{
			get { return "Completed Tasks Bill"; }
		}

		public override string Description
		{
			get { return "List tasks, total time and their billing value for task completed in the time range"; }
		}

		public double ColorTotalWidth
		{
			// Zero when Settings.HideColors, so color columns take no space; otherwise 115 is the
			// circle's 15 plus the text's 100.
			get { return Settings.HideColors ? 0 : 115; }
		}

		public double ColorCircleWidth
		{
			get { return Settings.HideColors ? 0 : 15; }
		}


		public double ColorTextWidth
		{
			get { return Settings.HideColors ? 0 : 100; }
		}

		protected ReportCompletedTaskBill(Repository repository, IReportSupport reportSupport)
			: base(repository, reportSupport)
		{
		}

		protected override IList<TimerData> LoadTasks(ReportParameters param)
		{
			return ReportCompletedTasks.LoadCompletedTasks(Repository, param, GetGroupingSort(param));
		}

		protected override bool FilterActivationByTime { get { return false; } }
	}
}
