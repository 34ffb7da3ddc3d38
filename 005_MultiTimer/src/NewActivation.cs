/*
 * Dialog that collects one time entry (a date, start and end times of day, and a comment) and
 * copies it into a TimerActivation. The window binds to a private proxy that keeps a full start
 * and end DateTime. Editing the date, start or end places the end on the start's day or the next
 * day. Every time edit raises change notifications for all four time properties. Once OK passes
 * validation and sets DialogResult, the caller reads the values through FillActivation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LorriNo.Core.Utils;
using LorriNo.Wpf.Controls;
using MultiTimer.Validators;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace MultiTimer
{
    /// <summary>
    /// Interaction logic for NewActivation.xaml
    /// </summary>
    public partial class NewActivation : Window
    {
        /// <summary>
        /// Created with the window and kept for its whole life; FillActivation reads from this same
        /// instance.
        /// </summary>
        ActivationProxy _proxy = new ActivationProxy();
        public NewActivation()
        {
            // Set before InitializeComponent so bindings created while the XAML loads resolve
            // against the proxy from the start.
            this.DataContext = _proxy;
            InitializeComponent();
        }

        void NewActivation_Loaded(object sender, RoutedEventArgs ea)
        {
            WpfHelper.RemoveMinMax(this);
        }

        void OkClick(object sender, RoutedEventArgs ea)
        {
            // If any field fails its validation rule the dialog stays open; only a valid form
            // closes with a true result.
            if (!_validationFrame.ValidateWithUi(this)) { return; }
            this.DialogResult = true;
        }

        /// <summary>
        /// Binding source that holds the entry as full DateTimes while exposing culture-formatted
        /// text to the UI. Both ends start at the current moment, so the initial duration is zero.
        /// </summary>
        class ActivationProxy : INotifyPropertyChanged
        {
            private DateTime _start;

            private DateTime _end;

            private string _comment;

            public ActivationProxy()
            {
                DateTime start = DateTime.Now;
                this._start = start;
                this._end = start;
                this._comment = string.Empty;
            }

            public DateTime Date
            {
                get { return _start.Date; }
                set
                {
                    // Moves the start to the new day but keeps its time of day; the end is then
                    // rebuilt from its own time of day.
                    _start = value.Date + _start.TimeOfDay;
                    // An end earlier in the day than the start means an overnight span. With start
                    // 22:00 and end 01:30, the end goes on the following day, 3.5 hours later.
                    if (_end.TimeOfDay < _start.TimeOfDay)
                    {
                        _end = _start.AddDays(1).Date + _end.TimeOfDay;
                    }
                    else
                    {
                        _end = _start.Date + _end.TimeOfDay;
                    }
                    TimeChanged();
                }
            }

            [TimeOfDayText]
            public string Start
            {
                get
                {
                    return TimeSpanStringUtil.TimeOfDayToString(_start.TimeOfDay, CultureInfo.CurrentCulture);
                }
                set
                {
                    TimeSpan ts = TimeSpanStringUtil.ParseTimeOfDay(value, CultureInfo.CurrentCulture);
                    // Only the time of day changes and the date is kept. The end is then
                    // re-anchored to the start's day or the next, as in Date.
                    _start = _start.Date + ts;
                    if (_end.TimeOfDay < _start.TimeOfDay)
                    {
                        _end = _start.AddDays(1).Date + _end.TimeOfDay;
                    }
                    else
                    {
                        _end = _start.Date + _end.TimeOfDay;
                    }
                    TimeChanged();
                }
            }

            [TimeOfDayText]
            public string End
            {
                get
                {
                    return TimeSpanStringUtil.TimeOfDayToString(_end.TimeOfDay, CultureInfo.CurrentCulture);
                }
                set
                {
                    TimeSpan ts = TimeSpanStringUtil.ParseTimeOfDay(value, CultureInfo.CurrentCulture);
                    // The end's date follows from the start. With start 09:00, entering 08:00
                    // gives 08:00 on the next day, a 23-hour span.
                    if (ts < _start.TimeOfDay)
                    {
                        _end = _start.AddDays(1).Date + ts;
                    }
                    else
                    {
                        _end = _start.Date + ts;
                    }
                    TimeChanged();
                }
            }

            public string Comment
            {
                get
                {
                    return _comment;
                }
                set
                {
                    _comment = value;
                }
            }

            [DurationText]
            public string Duration
            {
                get
                {
                    // Computed from the two DateTimes, so a day rollover is included in the span.
                    return TimeSpanStringUtil.TimeSpanToString(_end - _start);
                }
                set
                {
                    try
                    {
                        // A parsed span moves the end relative to the start. For start 22:00 and a
                        // span of 3 hours 30 minutes, the end becomes 01:30 the next day.
                        TimeSpan ts = TimeSpanStringUtil.ParseTimeSpan(value);
                        _end = _start + ts;
                    }
                    catch (FormatException)
                    {
                    }
                    // Raised even when parsing failed, so bound fields are told to re-read the
                    // unchanged values.
                    TimeChanged();
                }
            }

            public DateTime StartTime 
            {
                get { return _start; }
            }

            public DateTime EndTime
            {
                get { return _end; }
            }

            void TimeChanged()
            {
                // All four are raised together because each setter can change values shown by the
                // others.
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Date"));
                    PropertyChanged(this, new PropertyChangedEventArgs("Start"));
                    PropertyChanged(this, new PropertyChangedEventArgs("End"));
                    PropertyChanged(this, new PropertyChangedEventArgs("Duration"));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Gets the activation entered by user.
        /// </summary>
        /// <param name="activation">Activation to fill.</param>
        public void FillActivation(TimerActivation activation)
        {
            // Copies the proxy's full DateTimes rather than the text, so an overnight end keeps
            // its next-day date.
            activation.StartTime = _proxy.StartTime;
            activation.EndTime = _proxy.EndTime;
            activation.Comment = _proxy.Comment;
        }
    }
}
