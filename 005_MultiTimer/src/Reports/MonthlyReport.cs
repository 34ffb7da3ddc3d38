/*
 * Rolls DailyReport's DayTotal lists up into calendar months. For each day, CalculateMonths finds
 * or creates a MonthTotal keyed by the first of that month and merges the day's super task totals
 * into per-super-task entries. CalculateTotals then sums those daily totals into super task and
 * month times with text. Months keep the order first met, which is ascending because DailyReport
 * sorts its days.
 */
namespace MultiTimer.Reports
{
	using System;
	using System.Collections.Generic;
	using System.Xml.Serialization;

	public abstract class MonthlyReport : DailyReport
	{
		/// <summary>
		/// One super task's daily totals within a month; TotalTime and TimeText are filled by
		/// CalculateTotals.
		/// </summary>
		public class MonthlySuperTaskTotal
		{
			private List<DailySuperTaskTotal> _daylyTotals = new List<DailySuperTaskTotal>();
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

		public class MonthTotal : ITaskTotals
		{
			private List<MonthlySuperTaskTotal> _superTasks = new List<MonthlySuperTaskTotal>();
			private TimeSpan _totalTime = TimeSpan.Zero;
			private string _timeText;

			public IList<MonthlySuperTaskTotal> SuperTasks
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
				get;
				set;
			}

			public string DateText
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

		protected MonthlyReport(Repository repository, IReportSupport reportSupport)
			: base(repository, reportSupport)
		{
		}

		private IList<MonthTotal> CalculateMonths(IList<DayTotal> Days)
		{
			// The list keeps months in first-seen order; the dictionary only finds an existing
			// month.
			List<MonthTotal> allMonths = new List<MonthTotal>();
			Dictionary<DateTime, MonthTotal> monthsByStart =
				new Dictionary<DateTime, MonthTotal>();

			foreach (DayTotal d in Days)
			{
				DateTime monthStart = new DateTime(d.Date.Year, d.Date.Month, 1);
				MonthTotal month;
				if (!monthsByStart.TryGetValue(monthStart, out month))
				{
					month = new MonthTotal();
					monthsByStart.Add(monthStart, month);
					allMonths.Add(month);
					// Date and DateText are set only when the month is created.
					month.Date = monthStart;
					month.DateText = monthStart.ToString("MMMMM yyyy");
				}

				MergeDayIntoMonth(month, d);
			}
			CalculateTotals(allMonths);
			return allMonths;
		}

		/// <summary>
		/// Totals are summed again from the daily totals rather than read from DayTotal.TotalTime.
		/// </summary>
		private void CalculateTotals(List<MonthTotal> allMonths)
		{
			foreach (MonthTotal month in allMonths)
			{
				TimeSpan monthTime = TimeSpan.Zero;
				foreach (MonthlySuperTaskTotal s in month.SuperTasks)
				{
					TimeSpan superTask = TimeSpan.Zero;
					foreach (DailySuperTaskTotal d in s.DailyTotals)
					{
						// Example: A has 2 h on the 3rd and 1 h on the 4th, B has 30 min: A gets 3
						// h and the month 3 h 30 min.
						monthTime += d.TotalTime;
						superTask += d.TotalTime;
					}
					s.TotalTime = superTask;
					s.TimeText = TSToString(superTask);
				}
				month.TotalTime = monthTime;
				month.TimeText = TSToString(monthTime);
			}
		}

		private void MergeDayIntoMonth(MonthTotal month, DayTotal day)
		{
			
			// Each super task total of the day is appended, not copied, to the month entry whose
			// SuperTask is ==, or starts a new entry.
			foreach (DailySuperTaskTotal d in day.SuperTasks)
			{
				bool mergeable = false;
				foreach (MonthlySuperTaskTotal m in month.SuperTasks)
				{
					if (d.SuperTask == m.SuperTask)
					{
						m.DailyTotals.Add(d);
						mergeable = true;
						break;
					}
				}
				if (!mergeable)
				{
					MonthlySuperTaskTotal monthlyTotal = new MonthlySuperTaskTotal();
					monthlyTotal.DailyTotals.Add(d);
					monthlyTotal.SuperTask = d.SuperTask;
					month.SuperTasks.Add(monthlyTotal);
				}
			}
		}

		public override IEnumerable<IReportGroup> PrepareData(ReportParameters param)
		{
			return PrepareDataInternal(base.PrepareData(param));
		}

		private IEnumerable<IReportGroup> PrepareDataInternal(IEnumerable<IReportGroup> baseGroups)
		{
			// Base groups come from DailyReport, so each must be a ReportGroup of DayTotal.
			foreach (ReportGroup<DayTotal> group in baseGroups)
			{
				yield return new ReportGroup<MonthTotal>(this, CalculateMonths(group.Items), group.Name);
			}
		}
	}
}
