/*
 * Regroups the tasks that TasksReport produces. Within each client, project or ungrouped section,
 * tasks are gathered into super tasks by the object that a subclass's selector returns, and each
 * super task is named by the second selector. Sections keep the names and order the base gives
 * them, and super tasks appear in the order of their first task. Subclasses must set both
 * delegates before PrepareData runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MultiTimer.Reports
{
    /// <summary>
    /// A tasks report that sums its tasks into super tasks: each subclass says what a task belongs
    /// to (_getGroupObject) and how that is named (_getGroupName); tasks that belong to nothing are
    /// "(none)".
    /// </summary>
    public abstract class SuperTaskReport : TasksReport
    {
        protected Func<ReportTask, object> _getGroupObject;
        protected Func<object, string> _getGroupName;

        protected SuperTaskReport(Repository repository, IReportSupport reportSupport)
            : base(repository, reportSupport)
        {
        }

        public override IEnumerable<IReportGroup> PrepareData(ReportParameters param)
        {
            var groups = new List<IReportGroup>();
            // The base yields ReportGroup<ReportTask> groups, so the explicit cast in this foreach
            // holds.
            foreach (ReportGroup<ReportTask> group in base.PrepareData(param))
            {
                var superTasks = new List<ReportSuperTask>();
                // Keys are compared by the group object's own equality, so tasks sharing one
                // object land in one super task. For example, tasks A (1 h, client X), B (no
                // client) and C (30 min, X) give X with 1:30, followed by (none).
                var byObject = new Dictionary<object, ReportSuperTask>();
                // The "(none)" entry is made only when some task has no group object. It sits at
                // the position of the first such task and is reused for the rest.
                ReportSuperTask none = null;
                foreach (ReportTask task in group.Items)
                {
                    object groupObject = _getGroupObject(task);
                    ReportSuperTask superTask;
                    if (groupObject == null)
                    {
                        if (none == null)
                            superTasks.Add(none = new ReportSuperTask("(none)", this));
                        superTask = none;
                    }
                    else if (!byObject.TryGetValue(groupObject, out superTask))
                    {
                        superTask = new ReportSuperTask(_getGroupName(groupObject), this);
                        byObject.Add(groupObject, superTask);
                        superTasks.Add(superTask);
                    }
                    superTask.Tasks.Add(task);
                }
                groups.Add(new ReportGroup<ReportSuperTask>(this, superTasks, group.Name));
            }
            return groups;
        }

        /// <summary>
        /// The tasks that belong to one client, project, task or billing state, summed.
        /// </summary>
        public class ReportSuperTask : ITaskTotals
        {
            private readonly string _name;
            private readonly SuperTaskReport _owner;
            private readonly List<ReportTask> _tasks = new List<ReportTask>();

            public ReportSuperTask(string name, SuperTaskReport owner)
            {
                _name = name;
                _owner = owner;
            }

            public string Name { get { return _name; } }
            public IList<ReportTask> Tasks { get { return _tasks; } }

            /// <summary>
            /// Sums over the member tasks, each already limited to its counted timings. A task
            /// without an estimate adds zero to TotalEstimate, and HasEstimate is true if any
            /// member has one.
            /// </summary>
            public TimeSpan TotalDuration { get { return new TimeSpan(_tasks.Sum(t => t.TotalDuration.Ticks)); } }
            public double TotalPrice { get { return _tasks.Sum(t => t.TotalPrice); } }
            public bool HasEstimate { get { return _tasks.Any(t => t.HasEstimate); } }
            public TimeSpan TotalEstimate { get { return new TimeSpan(_tasks.Sum(t => t.TotalEstimate.Ticks)); } }

            public string TotalDurationText { get { return _owner.TSToString(TotalDuration); } }
            public double TotalHours { get { return TotalDuration.TotalHours; } }
        }
    }
}
