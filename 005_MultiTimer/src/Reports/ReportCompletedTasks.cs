/*
 * Builds the task list for completion-based reports. It queries the repository with the report
 * filters, then keeps only tasks whose real completion time falls in the chosen range.
 * LoadCompletedTasks is static so other reports can reuse it, and LoadTasks passes it this
 * report's grouping sort. The column width properties drop to 0 when the matching setting is on.
 */
using System.Collections.Generic;
using System.Linq;
using LorriNo.Core.DataAccess;

namespace MultiTimer.Reports
{
    public class ReportCompletedTasks : TasksReport, IReport 
    {
        public override string ReportName { get { return "Completed Tasks Report"; } }
        public override string Description { get { return "Full details for tasks completed in the selected time range"; } }

        public static IList<TimerData> LoadCompletedTasks(Repository repository, ReportParameters param, string groupingSort)
        {
            var res =
                repository.FindTasks(
                    param.FilterStartTime,
                    param.FilterEndTime,
                    false,
                    true,
                    false,
                    param.NotBillable,
                    param.AllClients,
                    param.Client == null ? null : (int?)param.Client.DbId,
                    param.AllProjects,
                    param.Project == null ? null : (int?)param.Project.DbId,
                    param.AllColors,
                    param.Color == null ? null : param.Color.ToString())
                    ;

            if(groupingSort != null)
                res.OrderBy(groupingSort);

            var list = new List<TimerData>();

            foreach (var task in res.Execute<TimerData>())
            {
                // With neither a start nor an end bound, every returned task is kept without
                // looking up its completion time.
                if (param.FilterStartTime == null && param.FilterEndTime == null)
                {
                    list.Add(task);
                    continue;
                }

                // Once at least one bound is set, tasks with no real completion time are dropped.
                var completionTime = repository.GetRealCompletionTime(task);
                if (completionTime != null)
                {
                    // Both bounds are inclusive: with start 9:00 and end 17:00, a task completed
                    // at 17:00 is kept.
                    if (param.FilterStartTime != null && param.FilterEndTime != null)
                    {
                        if (param.FilterStartTime <= completionTime
                            && param.FilterEndTime >= completionTime)
                        {
                            list.Add(task);
                        }
                    }
                    else
                    {
                        // Exactly one bound is set here, because the both-null case continued
                        // earlier, so at most one of the two checks below can add the task.
                        if (param.FilterStartTime != null && param.FilterStartTime <= completionTime)
                            list.Add(task);

                        if (param.FilterEndTime != null && param.FilterEndTime >= completionTime)
                            list.Add(task);
                    }
                }
            }

            return list;
        }

        protected override IList<TimerData> LoadTasks(ReportParameters param)
        {
            return LoadCompletedTasks(Repository, param, GetGroupingSort(param));
        }

        /// <summary>
        /// Both widths become 0 when their setting is on, so that column takes no width.
        /// </summary>
        public double SinceResetWidth { get { return Settings.TotalTimeOnly ? 0 : 100; } }
        public double ColorWidth { get { return Settings.HideColors ? 0 : 100; } }

        protected ReportCompletedTasks(Repository repository, IReportSupport reportSupport) : base(repository, reportSupport) { }

        protected override bool FilterActivationByTime { get { return false; } }
    }
}
