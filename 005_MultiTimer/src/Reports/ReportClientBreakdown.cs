/*
 * Report that breaks time down by client. The constructor supplies the inherited delegates, using
 * each task's Client as the group key and that ClientData's Name as the group label.
 */
using LorriNo.Wpf.Basic;
using LorriNo.Core;
using LorriNo.Core.DataAccess;

namespace MultiTimer.Reports {
	public class ReportClientBreakdown : SuperTaskReport, IReport {
		public ReportClientBreakdown (Repository repository, IReportSupport reportSupport) : base(repository, reportSupport) {
			_getGroupObject = (TasksReport.ReportTask task) => { return task.Client; };
			// The cast assumes every group object came from task.Client.
			_getGroupName = (object client) => { return ((ClientData)client).Name; };
		}

		public override string ReportName {
			get { return "Client Breakdown"; }
		}

		public override string Description {
			get { return "How is my time divided between clients"; }
		}
	}
}
