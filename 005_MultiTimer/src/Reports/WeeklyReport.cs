/*
 * Groups DailyReport's DayTotal lists into weeks that begin on FirstDayOfWeek. CalculateWeeks
 * steps each day back to its week start and creates a WeekTotal when it first meets that week.
 * MergeDayIntoWeek puts each super task's day total into a seven-slot row indexed by the day's
 * offset from the week start. CalculateTotals then sums rows and columns, fills empty slots and
 * builds per-column total texts. PrepareData also rebuilds DayTitles, the abbreviated day names in
 * week order.
 */
namespace MultiTimer.Reports
{
	using System;
	using System.Collections.Generic;
	using System.Xml.Serialization;

	public abstract class WeeklyReport : DailyReport
	{
		public class WeeklySuperTaskTotal
		{
			/// <summary>
			/// Slot 0 is the first day of the week; empty slots are null until CalculateTotals
			/// fills them. Exposed as IList but fixed in size, so Add or Remove throws
			/// NotSupportedException.
			/// </summary>
			private DailySuperTaskTotal[] _daylyTotals = new DailySuperTaskTotal[7];
			private SuperTaskReport.ReportSuperTask _superTask;
			private TimeSpan _totalTime = TimeSpan.Zero;
			private string _timeText;
			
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


			public IList<DailySuperTaskTotal> DailyTotals
			{
				get { return _daylyTotals; }
			}
		}

		public class WeekTotal : ITaskTotals
		{
			private List<WeeklySuperTaskTotal> _superTasks = new List<WeeklySuperTaskTotal>();
			private TimeSpan _totalTime = TimeSpan.Zero;
			private string _timeText;

			public IList<WeeklySuperTaskTotal> SuperTasks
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

			public string StartDateText
			{
				get;
				set;
			}

			public string EndDateText
			{
				get;
				set;
			}

			/// <summary>
			/// Seven column totals set by CalculateTotals; DayName is null for a column with no
			/// time.
			/// </summary>
			public IList<DayTitle> SummeryText
			{
				get;
				set;
			}

			public TimeSpan TotalDuration
			{
				get { return TotalTime; }
			}

			public double TotalPrice
			{
				get { return 0; }
			}

			public bool HasEstimate
			{
				get { return false; }
			}

			public TimeSpan TotalEstimate
			{
				get { return TimeSpan.Zero; }
			}
		}

		public class DayTitle
		{
			public string DayName
			{
				get;
				set;
			}
		}

		/// <summary>
		/// Rebuilt on each PrepareData call.
		/// </summary>
		private IList<DayTitle> _dayTitles;

		protected WeeklyReport(Repository repository, IReportSupport reportSupport)
			: base(repository, reportSupport)
		{
		}

		private IList<WeekTotal> CalculateWeeks(IList<DayTotal> Days)
		{
			// Compared with DayOfWeek numbers, Sunday 0 to Saturday 6.
			int firstDay = (int) FirstDayOfWeek;
			List<WeekTotal> allWeeks = new List<WeekTotal>();
			Dictionary<DateTime, WeekTotal> weeksByStart =
				new Dictionary<DateTime, WeekTotal>();
			
			foreach (DayTotal d in Days)
			{	
				// The +7 keeps the value non-negative before %. Example: week starting Monday (1)
				// and a Sunday (0) gives (0 - 1 + 7) % 7 = 6, so six days back to Monday.
				DateTime weekStart = d.Date.AddDays(- ((int)d.Date.DayOfWeek - firstDay + 7) % 7);
				WeekTotal week;
				if (!weeksByStart.TryGetValue(weekStart, out week))
				{
					week = new WeekTotal();
					weeksByStart.Add(weekStart, week);
					allWeeks.Add(week);
					week.StartDateText = weekStart.ToShortDateString();
					// End text is the start plus six days, set only when the week is created.
					week.EndDateText = weekStart.AddDays(6).ToShortDateString();
				}
				
				MergeDayIntoWeek(week, d, firstDay);
			}
			CalculateTotals(allWeeks);
			return allWeeks;
		}

		private void CalculateTotals(List<WeekTotal> allWeeks)
		{
			foreach (WeekTotal w in allWeeks)
			{
				TimeSpan[] daysTotals = new TimeSpan[7];
				TimeSpan week = TimeSpan.Zero;
				foreach (WeeklySuperTaskTotal s in w.SuperTasks)
				{
					TimeSpan superTask = TimeSpan.Zero;
					for (int i = 0; i < 7; i++)
					{
						DailySuperTaskTotal d = s.DailyTotals[i];
			
						if (d != null)
						{
							// daysTotals holds the column sums, week the grand total, superTask
							// the row sum.
							daysTotals[i] += d.TotalTime;
							week += d.TotalTime;
							superTask += d.TotalTime;
						}
						else
						{
							// Empty slots get a zero-time total with no SuperTask, so every row
							// ends with seven entries.
							s.DailyTotals[i] = new DailySuperTaskTotal();
						}
					}
					s.TotalTime = superTask;
					s.TimeText = TSToString(superTask);
				}
				w.TotalTime = week;
				w.TimeText = TSToString(week);
				DayTitle[] titles = new DayTitle[7];
				for (int i = 0; i < 7; i++)
				{
					// Columns with no time get a DayTitle with a null DayName.
					if (daysTotals[i] != TimeSpan.Zero)
					{
						titles[i] = new DayTitle();
						titles[i].DayName = TSToString(daysTotals[i]);
					}
					else
					{
						titles[i] = new DayTitle();
					}
				}
				w.SummeryText = titles;
			}
		}

		private void MergeDayIntoWeek(WeekTotal week, DayTotal day, int firstDayOfWeek)
		{
			// Same offset as the week start, used as the slot index.
			int dayOfWeek = ((int) day.Date.DayOfWeek - firstDayOfWeek + 7) % 7;
			foreach (DailySuperTaskTotal d in day.SuperTasks)
			{
				bool mergeable = false;
				foreach (WeeklySuperTaskTotal i in week.SuperTasks)
				{
					if (d.SuperTask == i.SuperTask)
					{
						i.DailyTotals[dayOfWeek] = d;
						mergeable = true;
						break;
					}
				}
				if (!mergeable)
				{
					WeeklySuperTaskTotal newOne = new WeeklySuperTaskTotal();
					newOne.DailyTotals[dayOfWeek] = d;
					newOne.SuperTask = d.SuperTask;
					week.SuperTasks.Add(newOne);
				}
			}
		}

		public override IEnumerable<IReportGroup> PrepareData(ReportParameters param)
		{
			int firstDay = (int)FirstDayOfWeek;
			_dayTitles = new List<DayTitle>();
			// i % 7 wraps, e.g. first day 1 gives Mon to Sat and then Sun (0), matching
			// AbbreviatedDayNames, which starts on Sunday.
			for (int i = firstDay; i < firstDay + 7; i++)
			{
				_dayTitles.Add(
					new DayTitle() { DayName = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[i % 7] }
				);
			}

			// DayTitles are built at once; the week groups are computed only on enumeration.
			return PrepareDataInternal(base.PrepareData(param));
		}

		private IEnumerable<IReportGroup> PrepareDataInternal(IEnumerable<IReportGroup> baseGroups)
		{
			foreach (ReportGroup<DayTotal> group in baseGroups)
			{
				yield return new ReportGroup<WeekTotal>(this, CalculateWeeks(group.Items), group.Name);
			}
		}

		public IList<DayTitle> DayTitles
		{
			get { return _dayTitles; }
		}
	}
}
