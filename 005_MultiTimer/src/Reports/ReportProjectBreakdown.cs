/*
 * Report that breaks time down by project. The constructor supplies the inherited delegates, using
 * each task's Project as the group key and that ProjectData's Name as the group label.
 */
using LorriNo.Wpf.Basic;
using LorriNo.Core;
using LorriNo.Core.DataAccess;

namespace MultiTimer.Reports {
	class ReportProjectBreakdown : SuperTaskReport, IReport {
		public ReportProjectBreakdown (Repository repository, IReportSupport reportSupport) : base(repository, reportSupport) {
			_getGroupObject = (TasksReport.ReportTask task) => { return task.Project; };
			// The cast assumes every group object came from task.Project.
			_getGroupName = (object project) => { return ((ProjectData)project).Name; };
        }

		public override string ReportName {
			get { return "Project Breakdown"; }
		}

		public override string Description {
			get { return "How is my time divided between projects"; }
		}

	}
}
