/*
 * Defines the "Task Breakdown" report, which takes all its behavior from TasksReport and adds only
 * a name and description.
 */
namespace MultiTimer.Reports {
    public class ReportTasksBreakout : TasksReport, IReport {
        public override string ReportName => "Task Breakdown";

        public override string Description => "How is my time divided between tasks";

        /// <summary>
        /// Protected, so only derived classes can call it; both dependencies go unchanged to the
        /// base constructor.
        /// </summary>
        protected ReportTasksBreakout(Repository repository, IReportSupport reportSupport) : base(repository, reportSupport) {
        }
    }
}
