/*
 * Tasks bill report that supplies only its name, description and color column widths, and inherits
 * task loading unchanged from TasksReport.
 */
using System.Collections.Generic;
using LorriNo.Core.DataAccess;

namespace MultiTimer.Reports
{
    public class ReportTaskBill : TasksReport, IReport 
    {
        public override string ReportName { get { return "Tasks Bill"; } }
        public override string Description { get { return "List tasks, total time and their billing value"; } }

        /// <summary>
        /// The widths add up: 15 for the circle plus 100 for the text gives 115. All three are 0
        /// when colors are hidden.
        /// </summary>
        public double ColorTotalWidth { get { return Settings.HideColors ? 0 : 115; } }
        public double ColorCircleWidth { get { return Settings.HideColors ? 0 : 15; } }
        public double ColorTextWidth { get { return Settings.HideColors ? 0 : 100; } }

        protected ReportTaskBill(Repository repository, IReportSupport reportSupport) : base(repository, reportSupport) { }
    }
}
