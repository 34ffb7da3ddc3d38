/*
 * Base class for reports that build a page from two layouts fetched through the support object: a
 * shared frame and a content layout named after the concrete subclass. The content goes into the
 * frame's "ContentHost" stack, and the report object becomes the layout's data context. Layout
 * bindings then read header and footer texts from the lazily fetched settings, and the grouped
 * data from Groups. Groups stays null until CallPrepareData runs the subclass's PrepareData. Each
 * group sums its items' totals once, and all time values are formatted by TSToString according to
 * the DecimalHours setting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Xml;
using LorriNo.Core.Utils;
using LorriNo.Wpf.Reports;
using LorriNo.Wpf.Reports.Components;
using LorriNo.Wpf.Reports.Markup;
using LorriNo.Wpf.Reports.Renderer;

namespace MultiTimer.Reports
{
    public abstract partial class ReportBase : IRendererSource
    {
        /// <summary>
        /// Filled on the first read of Settings and kept until replaced through the setter.
        /// </summary>
        private ReportSettings _settings;
        /// <summary>
        /// Null until CallPrepareData has run.
        /// </summary>
        private IEnumerable<IReportGroup> _groups;

        /// <summary>
        /// Name and value pair of a report parameter. Because it is a struct, changing a property
        /// on an element read from ReportParams changes only that copy, so replace the whole
        /// element instead.
        /// </summary>
        public struct ReportParam
        {
            private string _paramName;
            private string _paramValue;

            public ReportParam(string name, string value)
            {
                _paramName = name;
                _paramValue = value;
            }

            public string ParamName
            {
                get { return _paramName; }
                set { _paramName = value; }
            }

            public string ParamValue
            {
                get { return _paramValue; }
                set { _paramValue = value; }
            }
        };

        /// <summary>
        /// Named list of items whose totals are summed on the first read of any total property.
        /// </summary>
        public class ReportGroup<T> : IReportGroup where T : ITaskTotals
        {
            private readonly ReportBase _owner;
            private IList<T> _items;
            private readonly string _name;

            /// <summary>
            /// Once set, later changes to Items are not counted in the totals.
            /// </summary>
            private bool _hasTotals;

            private TimeSpan _totalDuration;
            private double _totalPrice;
            private TimeSpan _totalEstimatedDuration;
            private TimeSpan _totalEstimate;


            /// <summary>
            /// Sums every item once. Estimated duration adds only the durations of items that have
            /// an estimate, so it compares like for like with the estimate total. Example: A with
            /// 2h and an estimate of 1h, plus B with 3h and no estimate, gives a total duration of
            /// 5h, an estimated duration of 2h and an estimate of 1h.
            /// </summary>
            private void CalcTotals()
            {
                if (_hasTotals)
                {
                    return;
                }

                foreach (T item in _items)
                {
                    _totalDuration += item.TotalDuration;
                    _totalPrice += item.TotalPrice;

                    if (item.HasEstimate)
                    {
                        _totalEstimate += item.TotalEstimate;
                        _totalEstimatedDuration += item.TotalDuration;
                    }
                }

                _hasTotals = true;
            }

            public IList<T> Items
            {
                get { return _items; }
            }

            public ReportGroup(ReportBase owner, string name)
            {
                _owner = owner;
                _name = name;
                _items = new List<T>();
            }

            /// <summary>
            /// Keeps the caller's list reference rather than copying it.
            /// </summary>
            public ReportGroup(ReportBase owner, IList<T> data, string name)
            {
                _owner = owner;
                _items = data;
                _name = name;
            }

            public string Name
            {
                get { return _name; }
            }

            public TimeSpan TotalDuration
            {
                get
                {
                    CalcTotals();
                    return _totalDuration;
                }
            }

            public double TotalPrice
            {
                get
                {
                    CalcTotals();
                    return _totalPrice;
                }
            }

            /// <summary>
            /// Goes through the owner's TSToString so the text follows the DecimalHours setting.
            /// </summary>
            public string TotalDurationText
            {
                get { return _owner.TSToString(TotalDuration); }
            }

            public string TotalPriceText
            {
                // Two decimals in the current culture.
                get { return TotalPrice.ToString("N2"); }
            }

            public string TotalTimeEstimateText
            {
                get
                {
                    CalcTotals();
                    return _owner.TSToString(_totalEstimate);
                }
            }

            public string TotalEsitmatedTimeText
            {
                get
                {
                    CalcTotals();
                    return _owner.TSToString(_totalEstimatedDuration);
                }
            }

            /// <summary>
            /// Actual time spent on estimated items minus their estimate. "N/A" is returned when
            /// either sum is under ten seconds. Example: 2h actual against a 1h estimate is
            /// formatted as 1h.
            /// </summary>
            public string TimeEstimateDiffTimeText
            {
                get
                {
                    CalcTotals();

                    if (_totalEstimatedDuration < TimeSpan.FromSeconds(10) || _totalEstimate < TimeSpan.FromSeconds(10))
                    {
                        return "N/A";
                    }

                    return _owner.TSToString(_totalEstimatedDuration - _totalEstimate);
                }
            }

            /// <summary>
            /// Ratio of actual time to estimate. It is blank when either sum is under ten seconds
            /// or the ratio is between 0.7 and 1.3. Examples: 2.6 gives "x3" because '#' rounds,
            /// 1.5 gives "x1.5", 0.5 gives "x0.5", and 0.1 gives "x0.1".
            /// </summary>
            public string TimeEstimateDiffFactorText
            {
                get
                {
                    CalcTotals();

                    if (_totalEstimatedDuration < TimeSpan.FromSeconds(10) || _totalEstimate < TimeSpan.FromSeconds(10))
                    {
                        return "";
                    }

                    double hours = _totalEstimatedDuration.TotalHours / _totalEstimate.TotalHours;

                    if (hours >= 0.7 && hours < 1.3)
                    {
                        return "";
                    }

                    if (hours >= 2)
                    {
                        return hours.ToString("'x'#");
                    }

                    if (hours < 0.2)
                    {
                        // Every ratio below 0.2 shows as this fixed floor value, using the
                        // culture's decimal separator.
                        return "x0" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "1";
                    }

                    if (hours < 1)
                    {
                        return hours.ToString("'x'0.#");
                    }
                    else
                    {
                        return hours.ToString("'x'#.#");
                    }
                }
            }
        }

        /// <summary>
        /// Figures for one item. HasEstimate decides whether the item enters the estimate sums in
        /// CalcTotals.
        /// </summary>
        public interface ITaskTotals
        {
            TimeSpan TotalDuration { get; }
            double TotalPrice { get; }

            bool HasEstimate { get; }
            TimeSpan TotalEstimate { get; }
        }

        public abstract string ReportName { get; }
        public abstract string Description { get; }

        public abstract bool ValidateParameters(ReportParameters param, out string errorMessage);

        /// <summary>
        /// Its result is copied into Groups by CallPrepareData.
        /// </summary>
        public abstract IEnumerable<IReportGroup> PrepareData(ReportParameters param);

        private readonly List<ReportParam> _reportParams = new List<ReportParam>();
        /// <summary>
        /// Passed as-is to ReportRenderer in GetRenderer.
        /// </summary>
        private Size _pageSize = Size.Empty;

        private IReportSupport _reportSupport;

        protected ReportBase(IReportSupport reportSupport)
        {
            _reportSupport = reportSupport;
        }

        public IReportSupport Support
        {
            get { return _reportSupport; }
        }

        /// <summary>
        /// Fetched from support on first read. Assigning null makes the next read fetch it again.
        /// </summary>
        public ReportSettings Settings
        {
            get
            {
                if (_settings != null)
                {
                    return _settings;
                }

                _settings = _reportSupport.GetSettings();
                return _settings;
            }

            set { _settings = value; }
        }

        public string TopLeftText
        {
            get { return Settings.TopLeftText; }
        }

        public string TopCenterText
        {
            get { return Settings.TopCenterText; }
        }

        public string TopRightText
        {
            get { return Settings.TopRightText; }
        }

        public string BottomLeftText
        {
            get { return Settings.BottomLeftText; }
        }

        public string BottomCenterText
        {
            get { return Settings.BottomCenterText; }
        }

        public string BottomRightText
        {
            get { return Settings.BottomRightText; }
        }

        public string TitleImage
        {
            get { return Settings.TitleImage; }
        }

        public double TitleImageWidth
        {
            get { return Settings.TitleImageWidth; }
        }

        public double TitleImageHeight
        {
            get { return Settings.TitleImageHeight; }
        }

        public string Title
        {
            get { return Settings.Title; }
        }

        public string SubTitle
        {
            get { return Settings.SubTitle; }
        }

        public string BelowTitleText
        {
            get { return Settings.BelowTitleText; }
        }

        public int LogoLocation
        {
            get { return Settings.LogoLocation; }
        }

        public bool ShowReportDetails
        {
            get { return Settings.ShowReportDetails; }
        }

        public IList<ReportParam> ReportParams
        {
            get { return _reportParams; }
        }

        /// <summary>
        /// A stored value of -1 means the current culture's first day is used. Any other value is
        /// cast directly, with 0 being Sunday.
        /// </summary>
        public DayOfWeek FirstDayOfWeek
        {
            get
            {
                var fdw = Settings.FirstDayOfWeek;
                if (fdw == -1)
                {
                    fdw = (int) CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
                }
                return (DayOfWeek) fdw;
            }
        }

        public override string ToString()
        {
            return ReportName;
        }

        /// <summary>
        /// Loads the frame layout, then the content layout named after the concrete type. For
        /// example, a subclass named WeeklyReport loads "WeeklyReport". The content is loaded with
        /// the report as its context and placed into ContentHost. Only after that is this object
        /// registered as "Root" and as the DataContext, so bindings resolve against its properties.
        /// </summary>
        public ReportRenderer GetRenderer()
        {
            var xamlLoader = new ReportLoader();
            XmlDocument reportLayout = _reportSupport.LoadXml("ReportFrame");

            var contentDoc = _reportSupport.LoadXml(GetType().Name);
            var report = xamlLoader.LoadReport(reportLayout);
            SetContent(report, xamlLoader.Load(contentDoc, report, report));

            report.AddNamedObject("Root", this);
            report.DataContext = this;

            var renderer = new ReportRenderer(report, _pageSize);

            return renderer;
        }

        /// <summary>
        /// Builds the report the same way as GetRenderer, then also loads "&lt;TypeName&gt;.data"
        /// and hands that document's root element to ReportDataRenderer together with the report.
        /// </summary>
        public ReportDataRenderer GetDataRenderer()
        {
            var xamlLoader = new ReportLoader();
            XmlDocument reportLayout = _reportSupport.LoadXml("ReportFrame");

            var contentDoc = _reportSupport.LoadXml(GetType().Name);
            var report = xamlLoader.LoadReport(reportLayout);
            SetContent(report, xamlLoader.Load(contentDoc, report, report));

            report.AddNamedObject("Root", this);
            report.DataContext = this;

            var fileName = GetType().Name + ".data";
            var xmlDoc = _reportSupport.LoadXml(fileName);
            
            return new ReportDataRenderer(xmlDoc.DocumentElement,report);
        }

        /// <summary>
        /// The frame must contain an object named "ContentHost" of type Stack, or the cast throws.
        /// The visual is attached as a child before its parent is set.
        /// </summary>
        private void SetContent(Report report, ReportVisual reportVisual)
        {
            var div = (Stack)report.GetNamedObject("ContentHost");
            div.Children.Add(reportVisual);
            reportVisual.SetParent(div, report);
        }

        public Size PageSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        public virtual bool IgnoreMe
        {
            get { return false; }
        }

        public IEnumerable<IReportGroup> Groups
        {
            get { return _groups; }
        }

        /// <summary>
        /// Copies the sequence into a list, so a lazily produced PrepareData result runs only once
        /// and Groups can be enumerated repeatedly.
        /// </summary>
        public void CallPrepareData(ReportParameters param)
        {
            _groups = new List<IReportGroup>(PrepareData(param));
        }

        /// <summary>
        /// A null value gives an empty string. With DecimalHours set, hours are shown with two
        /// decimals in the current culture, for example 1h30m becomes "1.50". Otherwise the shared
        /// utility does the formatting.
        /// </summary>
        protected string TSToString(TimeSpan? value)
        {
            if (!value.HasValue)
            {
                return string.Empty;
            }

            var ts = value.Value;

            if (Settings.DecimalHours)
            {
                return ts.TotalHours.ToString("0.00");
            }

            return TimeSpanStringUtil.TimeSpanToString(ts);
        }
    }
}
