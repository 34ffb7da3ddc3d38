/*
 * Estimation accuracy report that loads its tasks through ReportCompletedTasks.LoadCompletedTasks
 * with this report's grouping sort, so it gets the same completion-time filtering. Its color width
 * properties return 0 when colors are hidden.
 */
using System.Collections.Generic;
using LorriNo.Core.DataAccess;

namespace MultiTimer.Reports
{
    public class ReportEstimationAcc : TasksReport, IReport 
    {
        public override string ReportName { get { return "Estimation Accuracy"; } }
        public override string Description { get { return "Show the difference between estimations and actual time for tasks completed in time range"; } }

        /// <summary>
        /// The total of 115 is the circle width of 15 plus the text width of 100.
        /// </summary>
        public double ColorTotalWidth { get { return Settings.HideColors ? 0 : 115; } }
        public double ColorCircleWidth { get { return Settings.HideColors ? 0 : 15; } }
        public double ColorTextWidth { get { return Settings.HideColors ? 0 : 100; } }

        protected ReportEstimationAcc(Repository repository, IReportSupport reportSupport) : base(repository, reportSupport) { }

        protected override IList<TimerData> LoadTasks(ReportParameters param)
        {
            return ReportCompletedTasks.LoadCompletedTasks(Repository, param, GetGroupingSort(param));
        }

        protected override bool FilterActivationByTime { get { return false; } }
    }
}
