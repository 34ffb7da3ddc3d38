/*
 * Splits each finished activation of every super task into pieces by calendar day and totals them
 * per day and super task as DayTotal objects. PrepareData takes the groups built by the base
 * SuperTaskReport and replaces each group's super task items with a date-ordered DayTotal list
 * from CalculateDays. Timer activations are cut at midnight, each piece is rounded with Settings
 * and checked against the parameters' date range. Preset and Adjustment activations are booked
 * whole on their start date. The weekly and monthly reports below build on these DayTotal lists.
 */
namespace MultiTimer.Reports
{
	using System;
	using System.Collections.Generic;
	using System.Xml.Serialization;

	public abstract class DailyReport : SuperTaskReport
	{
		/// <summary>
		/// Time and activation pieces of one super task on one day; CalculateDays adds to TotalTime
		/// and Activations and sets TimeText only after every activation is summed.
		/// </summary>
		public class DailySuperTaskTotal
		{
			private SuperTaskReport.ReportSuperTask _superTask;
			private TimeSpan _totalTime = TimeSpan.Zero;
			private string _timeText;
			private List<TasksReport.ReportActivation> _activations = new List<TasksReport.ReportActivation>();

			public SuperTaskReport.ReportSuperTask SuperTask
			{
				get { return _superTask; }
				set { _superTask = value; }
			}

			public TimeSpan TotalTime
			{
				get { return _totalTime; }
				set { _totalTime = value; }
			}

			public string TimeText
			{
				get { return _timeText; }
				set { _timeText = value; }
			}

			/// <summary>
			/// Returns zero, so the DayTotal.TotalPrice sum in CalculateDays stays zero.
			/// </summary>
			public double TotalPrice
			{
				get { return 0; }
			}

			public IList<TasksReport.ReportActivation> Activations
			{
				get { return _activations; }
			}

			/// <summary>
			/// Hours as a fraction, e.g. 1 h 30 min gives 1.5.
			/// </summary>
			public double TotalTimeAsDouble
			{
				get { return TotalTime.TotalHours; }
			}
		}

		/// <summary>
		/// Totals for one calendar day; Date is midnight because CalculateDays keys days by
		/// DateTime.Date.
		/// </summary>
		public class DayTotal : ITaskTotals
		{
			private List<DailySuperTaskTotal> _superTasks = new List<DailySuperTaskTotal>();
			private TimeSpan _totalTime = TimeSpan.Zero;
			private string _timeText;
			private DateTime _date;
			private double _totalPrice = 0;
			/// <summary>
			/// Stays null until AllActivations is first read, then holds that sorted list;
			/// activations added to a super task afterwards do not show in it.
			/// </summary>
			private List<TasksReport.ReportActivation> _allActivations = null;

			public List<DailySuperTaskTotal> SuperTasks
			{
				get { return _superTasks; }
			}

			public TimeSpan TotalTime
			{
				get { return _totalTime; }
				set { _totalTime = value; }
			}

			public string TimeText
			{
				get { return _timeText; }
				set { _timeText = value; }
			}

			public DateTime Date
			{
				get { return _date; }
				set { _date = value; }
			}

			public double TotalPrice
			{
				get { return _totalPrice; }
				set { _totalPrice = value; }
			}

			public bool HasEstimate
			{
				get { return false; }
			}

			public TimeSpan TotalEstimate
			{
				get { return TimeSpan.Zero; }
			}

			public string DateLongText
			{
				get { return _date.ToLongDateString(); }
			}

			public string DateShortText
			{
				get { return _date.ToShortDateString(); }
			}

			public string DateShortDayOfWeekText
			{
				// "ddd" gives the current culture's abbreviated day name; "dd" below gives a
				// two-digit day, e.g. "05".
				get { return _date.ToString("ddd"); }
			}

			public string DateDayText
			{
				get { return _date.ToString("dd"); }
			}

			public int DateDayNumber
			{
				get { return _date.Day; }
			}

			public string DateShortMonthText
			{
				get { return _date.ToString("MMM"); }
			}

			public int DateMonthNumber
			{
				get { return _date.Month; }
			}

			public TimeSpan TotalDuration
			{
				get { return TotalTime; }
			}

			#region AllTask

			/// <summary>
			/// Yields every task of each listed super task, including tasks that had no time on
			/// this day.
			/// </summary>
			private IEnumerable<TasksReport.ReportTask> GetAllTasks()
			{
				foreach (DailySuperTaskTotal st in SuperTasks)
				{
					foreach (TasksReport.ReportTask t in st.SuperTask.Tasks)
						yield return t;
				}
			}

			private IEnumerable<TasksReport.ReportActivation> GetAllActivations()
			{
				foreach (DailySuperTaskTotal d in _superTasks)
				{
					foreach (TasksReport.ReportActivation a in d.Activations)
						yield return a;
				}
			}

			public IList<TasksReport.ReportTask> AllTasks
			{
				// Builds a new list on each read, unlike AllActivations.
				get { return new List<TasksReport.ReportTask>(GetAllTasks()); }
			}

			public IList<TasksReport.ReportActivation> AllActivations
			{
				get
				{
					if (_allActivations == null)
					{
						_allActivations = new List<TasksReport.ReportActivation>(GetAllActivations());
						// Orders pieces by StartTime ascending; List.Sort is not stable, so pieces
						// with equal start times have no set order.
						_allActivations.Sort(
							delegate(TasksReport.ReportActivation a, TasksReport.ReportActivation b)
							{
								return a.StartTime == b.StartTime ? 0 : a.StartTime < b.StartTime ? -1 : 1;
							}
						);
					}
					return _allActivations;
				}
			}

			#endregion AllTask
		}

		/// <summary>
		/// Orders super tasks by name in the current culture, ignoring case.
		/// </summary>
		private static Comparison<DailySuperTaskTotal> _superTaskNameComparison = 
			delegate(DailySuperTaskTotal a, DailySuperTaskTotal b)
			{
				return string.Compare(a.SuperTask.Name, b.SuperTask.Name, StringComparison.CurrentCultureIgnoreCase);
			};
		private IList<DayTotal> CalculateDays(IList<SuperTaskReport.ReportSuperTask> AllSuperTasks, ReportParameters param)
		{
			// Keyed by day at midnight, then by the super task instance.
			Dictionary<DateTime, Dictionary<SuperTaskReport.ReportSuperTask, DailySuperTaskTotal>> totalsByDay
				= new Dictionary<DateTime, Dictionary<SuperTaskReport.ReportSuperTask, DailySuperTaskTotal>>();
			
			foreach (SuperTaskReport.ReportSuperTask s in AllSuperTasks)
			{
				foreach (TasksReport.ReportTask t in s.Tasks)
				{
					foreach (TasksReport.ReportActivation a in t.Activations)
					{
						// Activations with no EndTime are skipped.
						if (a.EndTime != null)
						{
							if (a.Type == TimerActivation.ActivationType.Timer)
							{
								DateTime startDate = a.StartTime;
								DateTime endDate = a.EndTime.Value;
								// Walks the activation a day at a time. Example: Mon 22:00 to Tue
								// 02:00 gives Mon with Tue 00:00 - 22:00 = 2 h, then Tue with
								// 02:00 - 00:00 = 2 h, then stops at Wed 00:00.
								while (startDate < endDate)
								{
									DateTime day = startDate.Date;
									// A day before FilterStartTime or on or after FilterEndTime is
									// left out, so the end bound is exclusive.
									bool inRange = !(param.FilterStartTime.HasValue && day < param.FilterStartTime.Value)
										&& !(param.FilterEndTime.HasValue && day >= param.FilterEndTime.Value);
									if (inRange)
									{
										TimeSpan effective = (day.AddDays(1) > endDate) ? endDate - startDate : day.AddDays(1) - startDate;
										// Each day's piece is rounded on its own, so a split
										// activation's total can differ from rounding it whole;
										// pieces that round to zero add no entry.
										effective = Round(effective, Settings);
										if (effective != TimeSpan.Zero)
										{
											// Copy limited to this day: the original start and end
											// are kept only on their own days, cut edges use
											// midnight and "00:00:00", and Total and SinceReset
											// are zero.
											TasksReport.ReportActivation rca = new TasksReport.ReportActivation(a.Task, this)
											{
												Type = a.Type,
												DateText = day.ToShortDateString(),
												StartTime = (day == a.StartTime.Date) ? a.StartTime : day,
												StartText = (day == a.StartTime.Date) ? a.StartText : "00:00:00",
												EndTime = (day == a.EndTime.Value.Date) ? a.EndTime : day.AddDays(1),
												EndText = (day == a.EndTime.Value.Date) ? a.EndText : "00:00:00",
												Duration = effective,
												Total = TimeSpan.Zero,
												SinceReset = TimeSpan.Zero,
												EffectiveTime = effective,
												Comment = a.Comment
											};
											Dictionary<SuperTaskReport.ReportSuperTask, DailySuperTaskTotal> dayTotals;
											// Day and super task entries are created on first use,
											// so days without time never appear.
											if (!totalsByDay.TryGetValue(day, out dayTotals))
											{
												dayTotals = new Dictionary<SuperTaskReport.ReportSuperTask, DailySuperTaskTotal>();
												totalsByDay.Add(day, dayTotals);
											}
											DailySuperTaskTotal superTaskTotal;
											if (!dayTotals.TryGetValue(s, out superTaskTotal))
											{
												superTaskTotal = new DailySuperTaskTotal();
												superTaskTotal.SuperTask = s;
												dayTotals.Add(s, superTaskTotal);
											}
											superTaskTotal.TotalTime += effective;
											superTaskTotal.Activations.Add(rca);
										}
									}
									DateTime date = startDate.Date;
									// After the first step startDate is always a midnight, so
									// later steps cover whole days until endDate.
									startDate = date.AddDays(1);
								}
							}
							else if (a.Type == TimerActivation.ActivationType.Preset
								|| a.Type == TimerActivation.ActivationType.Adjustment)
							{
								// Booked on the start date with EffectiveTime as is: no range
								// filter and no rounding, and the original activation is added,
								// not a copy. Other activation types are ignored.
								DateTime day = a.StartTime.Date;
								Dictionary<SuperTaskReport.ReportSuperTask, DailySuperTaskTotal> dayTotals;
								if (!totalsByDay.TryGetValue(day, out dayTotals))
								{
									dayTotals = new Dictionary<SuperTaskReport.ReportSuperTask, DailySuperTaskTotal>();
									totalsByDay.Add(day, dayTotals);
								}
								DailySuperTaskTotal superTaskTotal;
								if (!dayTotals.TryGetValue(s, out superTaskTotal))
								{
									superTaskTotal = new DailySuperTaskTotal();
									superTaskTotal.SuperTask = s;
									dayTotals.Add(s, superTaskTotal);
								}
								superTaskTotal.TotalTime += a.EffectiveTime;
								superTaskTotal.Activations.Add(a);
							}
						}
					}
				}
			}

			// totalsByDay has no order, so the SortedList puts days in ascending date order.
			SortedList<DateTime, DayTotal> sortedDays = new SortedList<DateTime, DayTotal>();
			foreach (KeyValuePair<DateTime, Dictionary<SuperTaskReport.ReportSuperTask, DailySuperTaskTotal>> dayEntry in totalsByDay)
			{
				DayTotal dayTotal = new DayTotal();
				dayTotal.Date = dayEntry.Key;
				foreach (DailySuperTaskTotal superTaskTotal in dayEntry.Value.Values)
				{
					dayTotal.TotalTime += superTaskTotal.TotalTime;
					// TimeText is set here because TotalTime is final only after the first loop.
					superTaskTotal.TimeText = TSToString(superTaskTotal.TotalTime);
					dayTotal.TotalPrice += superTaskTotal.TotalPrice;
					dayTotal.SuperTasks.Add(superTaskTotal);
				}
				dayTotal.SuperTasks.Sort(_superTaskNameComparison);
				dayTotal.TimeText = TSToString(dayTotal.TotalTime);
				sortedDays.Add(dayEntry.Key, dayTotal);
			}
			// Days in ascending order, with no entries for days without time.
			return new List<DayTotal>(sortedDays.Values);
		}

		public override IEnumerable<IReportGroup> PrepareData(ReportParameters param)
		{
			// PrepareDataInternal is an iterator, so CalculateDays runs for each group only when
			// the result is enumerated.
			return PrepareDataInternal(base.PrepareData(param), param);
		}

		private IEnumerable<IReportGroup> PrepareDataInternal(IEnumerable<IReportGroup> baseGroups, ReportParameters param)
		{
			// Each base group must be a ReportGroup of ReportSuperTask, or the foreach cast throws
			// InvalidCastException.
			foreach (ReportGroup<SuperTaskReport.ReportSuperTask> group in baseGroups)
			{
				yield return new ReportGroup<DayTotal>(this, CalculateDays(group.Items, param), group.Name);
			}
		}

		protected DailyReport(Repository repository, IReportSupport reportSupport)
			: base(repository, reportSupport)
		{
		}
	}
}
