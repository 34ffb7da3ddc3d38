/*
 * Provides date ranges, either named ones such as Today or This Month that are worked out from the
 * current clock, or custom ranges of type Other that hold fixed start and end values. A
 * NamedTimeRangeManager holds a table that maps each RangeType to a display name and two delegates
 * for the start and end dates, and it also holds the list of predefined ranges. The table and the
 * list are built together on the first read of AllNamedRanges or Algorithms. Each range instance
 * keeps a reference to its manager, and its StartTime, EndTime and ToString look up that table on
 * every call, so a named range always reflects the current day. Instances are made only through
 * the manager, through FromDates or through Parse, since every constructor is private.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MultiTimer
{
    [ConfigurationVersion(0, 0)]
    public class NamedTimeRange : SavedConfiguration
    {
        /// <summary>
        /// Delegate type for computing one end of a range. For named ranges it ignores its
        /// argument, and for Other it reads the instance's own stored values.
        /// </summary>
        internal delegate DateTime? GetTime(NamedTimeRange source);
        /// <summary>
        /// Pairs a display name with the two delegates for a range. A null Name tells ToString to
        /// print the dates themselves instead of a label.
        /// </summary>
        internal class TimeRangeAlgorithem
        {
            public readonly string Name;
            public readonly GetTime GetStart;
            public readonly GetTime GetEnd;
            public TimeRangeAlgorithem(string name,
                GetTime start, GetTime end)
            {
                Name = name;
                GetStart = start;
                GetEnd = end;
            }
        }

        #region NamedTimeRangeManager class
        public class NamedTimeRangeManager
        {
            /// <summary>
            /// Stays null until the first read of AllNamedRanges, and the table in _alg is filled
            /// in that same step.
            /// </summary>
            NamedTimeRange[] _allTimeRanges;
            int firstDatOfWeek;
            MultiTimer.Reports.IReportSupport _support;
            public NamedTimeRangeManager(MultiTimer.Reports.IReportSupport support)
            {
                _support = support;
            }
            public NamedTimeRange[] AllNamedRanges
            {
                get
                {
                    // The null check lets the table be filled only once, since calling
                    // Dictionary.Add a second time with the same key would throw.
                    if (_allTimeRanges == null)
                    {
                        int firstDayOfWeek = _support.GetSettings().FirstDayOfWeek;
                        // A setting of -1 falls back to the first day of the week for the current
                        // culture. The value is then used both as an index into
                        // AbbreviatedDayNames and as a DayOfWeek number, with 0 meaning Sunday.
                        if (firstDayOfWeek == -1)
                            firstDayOfWeek = (int)(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek);
                        // Each delegate reads DateTime.Now on every call rather than when it is
                        // built, so one range object keeps moving forward from day to day.
                        _alg.Add(RangeType.Today, new TimeRangeAlgorithem(
                            "Today",
                            delegate(NamedTimeRange source)
                            {
                                return DateTime.Now.Date;
                            },
                            delegate(NamedTimeRange source)
                            {
                                return DateTime.Now.Date;
                            }));
                        _alg.Add(RangeType.Yesterday, new TimeRangeAlgorithem(
                            "Yesterday",
                            delegate(NamedTimeRange source)
                            {
                                return DateTime.Now.Date.AddDays(-1);
                            },
                            delegate(NamedTimeRange source)
                            {
                                return DateTime.Now.Date.AddDays(-1);
                            }));
                        // Seven days including today: going back 6 days and ending on today covers
                        // 7 calendar days.
                        _alg.Add(RangeType.Last7Days, new TimeRangeAlgorithem(
                            "Last 7 Days",
                            delegate(NamedTimeRange source)
                            {
                                return DateTime.Now.Date.AddDays(-6);
                            },
                            delegate(NamedTimeRange source)
                            {
                                return DateTime.Now.Date;
                            }));
                        _alg.Add(RangeType.ThisWeek, new TimeRangeAlgorithem(
                            "This Week (" +
                            CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[firstDayOfWeek] +
                            "-" +
                            CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[(firstDayOfWeek+6) % 7] +
                            ")",
                            delegate(NamedTimeRange source)
                            {
                                // Counts back to the most recent first day of the week. The +7
                                // keeps the value non-negative before the modulo. With Monday (1)
                                // as the first day and today a Sunday (0), (0-1+7)%7 is 6, so the
                                // range starts six days ago on Monday. With today a Wednesday (3),
                                // the result is 2.
                                return DateTime.Now.Date.AddDays(-(((int)DateTime.Now.DayOfWeek - firstDayOfWeek + 7) % 7));
                            },
                            delegate(NamedTimeRange source)
                            {
                                return DateTime.Now.Date.AddDays(-(((int)DateTime.Now.DayOfWeek - firstDayOfWeek + 7) % 7))
                                    .AddDays(6);
                            }));
                        _alg.Add(RangeType.LastWeek, new TimeRangeAlgorithem(
                            "Last Week (" +
                            CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[firstDayOfWeek] +
                            "-" +
                            CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[(firstDayOfWeek + 6) % 7] +
                            ")",
                            delegate(NamedTimeRange source)
                            {
                                // Starts 7 days before this week's first day and, in the next
                                // delegate, ends the day before that first day, so it covers
                                // exactly the previous full week.
                                return DateTime.Now.Date.AddDays(-(((int)DateTime.Now.DayOfWeek - firstDayOfWeek + 7) % 7)).AddDays(-7);
                            },
                            delegate(NamedTimeRange source)
                            {
                                return DateTime.Now.Date.AddDays(-(((int)DateTime.Now.DayOfWeek - firstDayOfWeek + 7) % 7)).AddDays(-1);
                            }));
                        _alg.Add(RangeType.Last30Days, new TimeRangeAlgorithem(
                            "Last 30 Days",
                            delegate(NamedTimeRange source)
                            {
                                return DateTime.Now.Date.AddDays(-29);
                            },
                            delegate(NamedTimeRange source)
                            {
                                return DateTime.Now.Date;
                            }));
                        _alg.Add(RangeType.ThisMonth, new TimeRangeAlgorithem(
                            "This Month",
                            delegate(NamedTimeRange source)
                            {
                                // Going back Day-1 days lands on the 1st of the month. For
                                // example, on the 15th it subtracts 14.
                                return DateTime.Now.Date.AddDays(-(DateTime.Now.Day - 1));
                            },
                            delegate(NamedTimeRange source)
                            {
                                // From the 1st, it adds one month and then subtracts one day to
                                // get the last day of this month, whatever the month's length.
                                // From the 1st of a 31-day month this gives the 31st.
                                return DateTime.Now.Date.AddDays(-(DateTime.Now.Day - 1))
                                    .AddMonths(1).AddDays(-1);
                            }));
                        _alg.Add(RangeType.LastMonth, new TimeRangeAlgorithem(
                            "Last Month",
                            delegate(NamedTimeRange source)
                            {
                                // Last month runs from the 1st of this month minus one month up to
                                // the day before this month's 1st.
                                return DateTime.Now.Date.AddDays(-(DateTime.Now.Day - 1))
                                    .AddMonths(-1);
                            },
                            delegate(NamedTimeRange source)
                            {
                                return DateTime.Now.Date.AddDays(-(DateTime.Now.Day - 1))
                                    .AddDays(-1);
                            }));
                        // Null for both ends means the range has no bound on either side, which
                        // RealEndTime also passes on as null.
                        _alg.Add(RangeType.AllTime, new TimeRangeAlgorithem(
                            "All Time",
                            delegate(NamedTimeRange source)
                            {
                                return null;
                            },
                            delegate(NamedTimeRange source)
                            {
                                return null;
                            }));
                        // Other has no name and returns the instance's own stored dates. It is
                        // kept in the table so that ToString can find its null name, even though
                        // it is left out of the predefined list below.
                        _alg.Add(RangeType.Other, new TimeRangeAlgorithem(null,
                            delegate(NamedTimeRange source)
                            {
                                return source._start;
                            },
                            delegate(NamedTimeRange source)
                            {
                                return source._end;
                            }));

                        // Nine predefined ranges in enum order. Other is excluded because it only
                        // makes sense with explicit dates.
                        _allTimeRanges = new NamedTimeRange[] {
                            new NamedTimeRange(this, RangeType.Today),
                            new NamedTimeRange(this, RangeType.Yesterday),
                            new NamedTimeRange(this, RangeType.Last7Days),
                            new NamedTimeRange(this, RangeType.ThisWeek),
                            new NamedTimeRange(this, RangeType.LastWeek),
                            new NamedTimeRange(this, RangeType.Last30Days),
                            new NamedTimeRange(this, RangeType.ThisMonth),
                            new NamedTimeRange(this, RangeType.LastMonth),
                            new NamedTimeRange(this, RangeType.AllTime)
                        };
                    }
                    return _allTimeRanges;
                }
            }
            /// <summary>
            /// Stays empty until AllNamedRanges is read; read it through Algorithms.
            /// </summary>
            internal Dictionary<RangeType, TimeRangeAlgorithem> _alg =
                new Dictionary<RangeType, TimeRangeAlgorithem>();

            /// <summary>
            /// The algorithm table, built with the ranges on first use.
            /// </summary>
            internal Dictionary<RangeType, TimeRangeAlgorithem> Algorithms
            {
                get
                {
                    // Reading AllNamedRanges forces the lazy build, so callers never see an empty
                    // table.
                    _ = AllNamedRanges;
                    return _alg;
                }
            }

            public NamedTimeRange FromDates(DateTime? start, DateTime? end)
            {
                return new NamedTimeRange(this, start, end);
            }
        }
        #endregion

        #region Private Constructor
        /// <summary>
        /// The dates are stored only when the type is Other. For any named type they are dropped,
        /// because the table computes them instead.
        /// </summary>
        private NamedTimeRange(NamedTimeRangeManager manager, RangeType type, DateTime? start, DateTime? end)
        {
            _manager = manager;
            if (type == RangeType.Other)
            {
                _start = start;
                _end = end;
                _type = RangeType.Other;
            }
            else
                _type = type;
        }
        private NamedTimeRange(NamedTimeRangeManager manager, DateTime? start, DateTime? end)
        {
            _manager = manager;
            _start = start;
            _end = end;
            _type = RangeType.Other;
        }
        private NamedTimeRange(NamedTimeRangeManager manager, RangeType type)
        {
            this._manager = manager;
            _type = type;
        }
        /// <summary>
        /// Same as the first constructor but uses the shared DefaultManager. The three constructors
        /// below mirror the three above in the same way.
        /// </summary>
        private NamedTimeRange(RangeType type, DateTime? start, DateTime? end)
        {
            _manager = DefaultManager;
            if (type == RangeType.Other)
            {
                _start = start;
                _end = end;
                _type = RangeType.Other;
            }
            else
                _type = type;
        }
        private NamedTimeRange(DateTime? start, DateTime? end)
        {
            _manager = DefaultManager;
            _start = start;
            _end = end;
            _type = RangeType.Other;
        }
        private NamedTimeRange(RangeType type)
        {
            _manager = DefaultManager;
            _type = type;
        }
        #endregion
        #region ToString
        public override string ToString()
        {
            // Forces the algorithm table to exist before it is indexed. Every RangeType has an
            // entry, so the lookup does not miss.
            TimeRangeAlgorithem alg = _manager.Algorithms[_type];
            if (alg.Name != null)
                return alg.Name;
            else
            {
                // Nullable's ToString gives an empty string when there is no value, so an open end
                // appears as a blank on that side of the dash.
                return (StartTime.ToString() + "-" + EndTime.ToString());
            }
        }
        #endregion
        #region Equals and GetHashCode
        public override bool Equals(object obj)
        {
            // Two Other ranges are equal when their dates match. In every other pairing only the
            // types are compared, so a named range never equals an Other range with the same
            // dates.
            NamedTimeRange other = (NamedTimeRange)obj;
            if (_type == RangeType.Other && other._type == RangeType.Other)
            {
                if (StartTime == other.StartTime && EndTime == other.EndTime)
                    return true;
                else
                    return false;
            }
            else
                return (_type == other._type);
        }

        public override int GetHashCode()
        {
            // Hashes only the type. Ranges that are equal always share a type, so they also share
            // a hash code, and all Other ranges end up in one bucket.
            return _type.GetHashCode();
        }
        #endregion

        #region Public Fields
        [ConfigurationProperty(1, 0, -1)]
        public DateTime? StartTime
        {
            get
            {
                // Named ranges recompute their value on each read. Only Other returns the stored
                // value.
                if (_type != RangeType.Other)
                    return _manager.Algorithms[_type].GetStart(this);
                else
                    return _start;
            }
        }
        [ConfigurationProperty(2, 0, -1)]
        public DateTime? EndTime
        {
            get
            {
                if (_type != RangeType.Other)
                    return _manager.Algorithms[_type].GetEnd(this);
                else
                    return _end;
            }
        }
        /// <summary>
        /// Moves the inclusive end date forward one day so it can serve as an exclusive upper
        /// bound. For example, Today ending at midnight of the current day gives midnight of the
        /// next day, which takes in every moment of today.
        /// </summary>
        public DateTime? RealEndTime
        {
            get
            {
                DateTime? end = EndTime;
                if (end == null)
                    return null;
                return end.Value.AddDays(1);
            }
        }
        #endregion

        private NamedTimeRangeManager _manager;
        /// <summary>
        /// Turns null into an empty string, and ParseNullDate below turns null or empty back into
        /// null, so the two form a round trip.
        /// </summary>
        private static string NullDateToString(DateTime? value,
            System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return string.Empty;
            return value.Value.ToString(culture);
        }
        private static DateTime? ParseNullDate(string str,
            System.Globalization.CultureInfo culture)
        {
            if (string.IsNullOrEmpty(str))
                return null;
            // Parses with the same culture that NullDateToString used, so the formats match.
            return DateTime.Parse(str, culture);
        }

        /// <summary>
        /// The manager used by the constructors that take no manager. It gets its settings,
        /// including the first day of the week, from a local report support object.
        /// </summary>
        public static NamedTimeRangeManager DefaultManager = 
            new NamedTimeRangeManager(new Reports.LocalReportSupport());
        #region RangeType
        [ConfigurationProperty(0, 0, -1)]
        public RangeType Type
        {
            get
            {
                return _type;
            }
        }
        /// <summary>
        /// The order matches the predefined list in AllNamedRanges. Other must stay the one member
        /// that is absent from that list.
        /// </summary>
        public enum RangeType
        {
            Today,
            Yesterday,
            Last7Days,
            ThisWeek,
            LastWeek,
            Last30Days,
            ThisMonth,
            LastMonth,
            AllTime,
            Other
        }
        #endregion
        RangeType _type;
        DateTime? _start,_end;

        /// <summary>
        /// Returns the concrete type so callers need no cast.
        /// </summary>
        public static NamedTimeRange Parse(string str)
        {
           // Passes the work to the generic Parse with this type, so callers get a NamedTimeRange
           // back directly.
           return Parse<NamedTimeRange>(str);
        }
    }
}
