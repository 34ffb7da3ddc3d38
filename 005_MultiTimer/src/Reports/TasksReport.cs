/*
 * Turns stored tasks into report rows. LoadTasks queries the repository with the parameters'
 * filters and sorts by the grouping column. PrepareData splits the tasks into groups in order of
 * first appearance, and CreateReportTask walks each task's timings in start order to build running
 * totals, clip timer spans to the chosen range and round them by the report settings. PrepareData
 * also refills the parameter list the frame shows. Each ReportTask and ReportActivation keeps its
 * report so it can format durations through TSToString.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LorriNo.Core.Utils;
using LorriNo.Wpf.Basic;

namespace MultiTimer.Reports
{
    /// <summary>
    /// A report over tasks and their timings in the chosen range, grouped by client, project or
    /// not at all.
    /// </summary>
    public abstract class TasksReport : ReportBase
    {
        private readonly Repository _repository;

        protected TasksReport(Repository repository, IReportSupport reportSupport)
            : base(reportSupport)
        {
            _repository = repository;
        }

        protected Repository Repository
        {
            get { return _repository; }
        }

        /// <summary>
        /// Whether only the timings inside the chosen range are listed and counted.
        /// </summary>
        protected virtual bool FilterActivationByTime
        {
            // When a subclass returns false, every timing is listed with its full duration.
            get { return true; }
        }

        /// <summary>
        /// The task column the grouping sorts by, or null without grouping.
        /// </summary>
        protected string GetGroupingSort(ReportParameters param)
        {
            // The names match the Grouping values PrepareData tests; any other value, null
            // included, means no grouping.
            switch (param.Grouping)
            {
                case "Clients": return "ClientId";
                case "Projects": return "ProjectId";
                default: return null;
            }
        }

        protected virtual IList<TimerData> LoadTasks(ReportParameters param)
        {
            // A null client, project or color passes null for that filter; the All flags are
            // passed separately.
            var query = Repository.FindTasks(
                param.FilterStartTime,
                param.FilterEndTime,
                true,
                true,
                false,
                param.NotBillable,
                param.AllClients,
                param.Client == null ? null : (int?)param.Client.DbId,
                param.AllProjects,
                param.Project == null ? null : (int?)param.Project.DbId,
                param.AllColors,
                param.Color == null ? null : param.Color.ToString());
            string sort = GetGroupingSort(param);
            // The sort sets the order in which groups first appear, since PrepareData groups
            // through a dictionary either way.
            if (sort != null)
                query = query.OrderBy(sort);
            return query.Execute<TimerData>();
        }

        /// <summary>
        /// Rounds to the settings' step: 0 to the nearest, 1 up, 2 down; time under IgnoreUnderMinutes
        /// counts as none. Without rounding the value is kept.
        /// </summary>
        protected static TimeSpan Round(TimeSpan value, ReportSettings settings)
        {
            // Order matters here: the ignore threshold is tested before the step, and a step of
            // zero or less returns the time unrounded even with rounding on.
            if (!settings.EnableRounding)
                return value;
            if (value.TotalMinutes < settings.IgnoreUnderMinutes)
                return TimeSpan.Zero;
            if (settings.RoundToMinutes <= 0)
                return value;
            // Example with a 5-minute step: 7 minutes is 1.4 steps, giving 5 minutes to the
            // nearest, 10 up and 5 down. 7.5 minutes is exactly 1.5 steps and rounds away from
            // zero to 10.
            double steps = value.TotalMinutes / settings.RoundToMinutes;
            switch (settings.RoundingDirection)
            {
                case 1: steps = Math.Ceiling(steps); break;
                case 2: steps = Math.Floor(steps); break;
                default: steps = Math.Round(steps, MidpointRounding.AwayFromZero); break;
            }
            return TimeSpan.FromMinutes(steps * settings.RoundToMinutes);
        }

        public override bool ValidateParameters(ReportParameters param, out string errorMessage)
        {
            // Every parameter set is accepted.
            errorMessage = null;
            return true;
        }

        public override IEnumerable<IReportGroup> PrepareData(ReportParameters param)
        {
            // Refilled on each run, so the list shows this run's parameters.
            FillReportParams(param);
            var groups = new List<ReportGroup<ReportTask>>();
            var byKey = new Dictionary<object, ReportGroup<ReportTask>>();
            // A private sentinel that stands in the dictionary both for no grouping and for a null
            // client or project, since Dictionary keys cannot be null.
            object noKey = new object();
            foreach (TimerData task in LoadTasks(param))
            {
                object key = param.Grouping == "Clients" ? task.Client : param.Grouping == "Projects" ? (object)task.Project : noKey;
                ReportGroup<ReportTask> group;
                if (!byKey.TryGetValue(key ?? noKey, out group))
                {
                    // The name test uses the raw key, so no grouping gives an empty name and a
                    // missing client or project gives "(none)".
                    string name = key == noKey ? string.Empty : key == null ? "(none)" : key.ToString();
                    group = new ReportGroup<ReportTask>(this, name);
                    byKey.Add(key ?? noKey, group);
                    groups.Add(group);
                }
                // Every loaded task gets a row, even one whose timings all fall outside the range.
                group.Items.Add(CreateReportTask(task, param));
            }
            return groups.Cast<IReportGroup>();
        }

        /// <summary>
        /// The task's timings in start order, with running totals over all of its timings.
        /// </summary>
        private ReportTask CreateReportTask(TimerData task, ReportParameters param)
        {
            var reportTask = new ReportTask(task, this);
            TimeSpan total = TimeSpan.Zero, sinceReset = TimeSpan.Zero;
            // Truncated to whole seconds, like the start it is measured against, so a running
            // timer's length has no fractional seconds.
            DateTime now = DateTimeUtil.TruncateToSeconds(DateTime.Now);
            foreach (TimerActivation activation in task.Activations.OrderBy(a => a.StartTime))
            {
                TimeSpan duration = TimeSpan.Zero, effective = TimeSpan.Zero;
                // What a timing spans: a timer its running time, any other timing only its start.
                DateTime from = activation.StartTime, to = activation.StartTime;
                switch (activation.Type)
                {
                    case TimerActivation.ActivationType.Timer:
                        // A timer still running has no Duration, so it is measured up to now.
                        duration = activation.Duration ?? now - DateTimeUtil.TruncateToSeconds(activation.StartTime);
                        effective = Round(duration, Settings);
                        to = from + duration;
                        break;
                    case TimerActivation.ActivationType.Preset:
                    case TimerActivation.ActivationType.Adjustment:
                        // Presets and adjustments add their stored amount without rounding.
                        duration = effective = activation.Duration ?? TimeSpan.Zero;
                        break;
                    case TimerActivation.ActivationType.Reset:
                        // A reset zeroes the since-reset total before the addition below, and the
                        // reset itself adds nothing.
                        sinceReset = TimeSpan.Zero;
                        break;
                }
                // Running totals are taken before range filtering, so Total and SinceReset include
                // timings before the range. The task's TotalDuration sums only the listed timings.
                total += effective;
                sinceReset += effective;
                if (FilterActivationByTime)
                {
                    // A timing that overlaps the range is kept, and only its part inside the range
                    // counts; one that merely touches the range's start is not.
                    if (param.FilterStartTime.HasValue && param.FilterStartTime.Value > from)
                        from = param.FilterStartTime.Value;
                    if (param.FilterEndTime.HasValue && param.FilterEndTime.Value < to)
                        to = param.FilterEndTime.Value;
                    // Example with a range starting at 9:30. A timer from 9:00 to 10:00 becomes
                    // 9:30 to 10:00. One ending at 9:30 has from equal to to with from moved, so
                    // it is skipped. A preset at 9:00 gets from 9:30, after to, so it is skipped.
                    // A preset at 9:45 keeps from equal to its start and is listed. Any timing
                    // starting at or after the range's end is skipped.
                    if (from > to || from == to && from != activation.StartTime
                        || param.FilterEndTime.HasValue && activation.StartTime >= param.FilterEndTime.Value)
                        continue;
                    if (activation.Type == TimerActivation.ActivationType.Timer)
                    {
                        // The clipped span is rounded anew, so EffectiveTime can differ from the
                        // amount already added to the running totals.
                        duration = to - from;
                        effective = Round(duration, Settings);
                    }
                }
                // Start and end texts come from the stored timing, so a clipped timer still shows
                // its real start and end.
                reportTask.Activations.Add(new ReportActivation(reportTask, this)
                {
                    Type = activation.Type,
                    DateText = activation.StartTime.ToShortDateString(),
                    StartTime = activation.StartTime,
                    StartText = activation.StartText,
                    EndTime = activation.EndTime,
                    EndText = activation.EndText,
                    Duration = duration,
                    Total = total,
                    SinceReset = sinceReset,
                    EffectiveTime = effective,
                    Comment = activation.Comment
                });
            }
            return reportTask;
        }

        /// <summary>
        /// The parameters the report frame lists under the title.
        /// </summary>
        private void FillReportParams(ReportParameters param)
        {
            ReportParams.Clear();
            ReportParams.Add(new ReportParam("Time range", param.TimeRange == null ? "All" : param.TimeRange.ToString()));
            ReportParams.Add(new ReportParam("Client", param.AllClients ? "(All)" : param.Client == null ? "(none)" : param.Client.Name));
            ReportParams.Add(new ReportParam("Project", param.AllProjects ? "(All)" : param.Project == null ? "(none)" : param.Project.Name));
            // A null color is shown as all colors.
            ReportParams.Add(new ReportParam("Color", param.AllColors || param.Color == null ? "(All)" : param.Color.ToString()));
            // A null NotBillable means both kinds; true means only not-billable tasks, false only
            // billable ones.
            ReportParams.Add(new ReportParam("Billing", param.NotBillable == null ? "All" : param.NotBillable.Value ? "Not billable only" : "Billable only"));
            ReportParams.Add(new ReportParam("Grouping", param.Grouping ?? "None"));
        }

        /// <summary>
        /// A task as a report shows it: its counted timings and their totals.
        /// </summary>
        public class ReportTask : ITaskTotals
        {
            private readonly TimerData _task;
            private readonly TasksReport _owner;
            private readonly List<ReportActivation> _activations = new List<ReportActivation>();

            public ReportTask(TimerData task, TasksReport owner)
            {
                _task = task;
                _owner = owner;
            }

            public string Name { get { return _task.TaskName; } }
            public ClientData Client { get { return _task.Client; } }
            public ProjectData Project { get { return _task.Project; } }
            public bool NotBillable { get { return _task.NotBillable; } }
            public ColorHelper Color { get { return _task.Color; } }
            public IList<ReportActivation> Activations { get { return _activations; } }

            public TimeSpan TotalDuration
            {
                // Sums the EffectiveTime of listed timings only, so rounding and range clipping
                // carry into the totals and the price.
                get { return new TimeSpan(_activations.Sum(a => a.EffectiveTime.Ticks)); }
            }

            public double TotalPrice
            {
                // Example: a fixed rate of 10, an hourly rate of 20 and 1.5 counted hours give 10
                // + 30 = 40. A not-billable task is always 0.
                get { return _task.NotBillable ? 0 : _task.FixedRate + _task.HourlyRate * TotalDuration.TotalHours; }
            }

            public bool HasEstimate { get { return _task.TimeEstimate.HasValue; } }
            public TimeSpan TotalEstimate { get { return _task.TimeEstimate ?? TimeSpan.Zero; } }

            public string TotalDurationText { get { return _owner.TSToString(TotalDuration); } }
            public string TotalPriceText { get { return TotalPrice.ToString("N2", CultureInfo.CurrentCulture); } }
            public string TotalEstimateText { get { return HasEstimate ? _owner.TSToString(TotalEstimate) : string.Empty; } }
            /// <summary>
            /// Counted time minus the estimate, so time under the estimate shows as negative.
            /// </summary>
            public string EstimateDiffText { get { return HasEstimate ? _owner.TSToString(TotalDuration - TotalEstimate) : string.Empty; } }
            public double TotalHours { get { return TotalDuration.TotalHours; } }
            public double EstimateHours { get { return TotalEstimate.TotalHours; } }
        }

        /// <summary>
        /// One timing as a report shows it; EffectiveTime is what it adds to the totals.
        /// </summary>
        public class ReportActivation
        {
            private readonly ReportTask _task;
            private readonly TasksReport _owner;

            public ReportActivation(ReportTask task, TasksReport owner)
            {
                _task = task;
                _owner = owner;
            }

            public ReportTask Task { get { return _task; } }
            public TimerActivation.ActivationType Type { get; set; }
            public string DateText { get; set; }
            public DateTime StartTime { get; set; }
            public string StartText { get; set; }
            public DateTime? EndTime { get; set; }
            public string EndText { get; set; }
            /// <summary>
            /// Duration is the span inside the range before rounding, and EffectiveTime is that
            /// span after rounding.
            /// </summary>
            public TimeSpan Duration { get; set; }
            public TimeSpan Total { get; set; }
            public TimeSpan SinceReset { get; set; }
            public TimeSpan EffectiveTime { get; set; }
            public string Comment { get; set; }

            public string DurationText { get { return _owner.TSToString(Duration); } }
            public string SinceResetText { get { return _owner.TSToString(SinceReset); } }
            public string EffectiveTimeText { get { return _owner.TSToString(EffectiveTime); } }
        }
    }
}
