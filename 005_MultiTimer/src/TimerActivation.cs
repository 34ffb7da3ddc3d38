/*
 * Records one entry in a timer's history: a start time, an optional end time and a Type that marks
 * it as a timed run or as an event such as reset, complete or delete. The text properties
 * StartText, EndText and DurationText parse user input in the current culture and place the end
 * after the start, wrapping to the next day when needed. They mark the entry modified and make the
 * owning TimerData recalculate its times. The read-only flags block edits to the owner's current
 * (running) activation and to types without a duration. Type is persisted through the Flags
 * column, and the deleted state follows the owner.
 */
using System;
using System.Windows.Media;
using System.ComponentModel;
using MultiTimer.Validators;
using LorriNo.Core.Utils;
using System.Globalization;
using LorriNo.Core.DataAccess;
using LorriNo.Core.Sync;

namespace MultiTimer
{
    [SavedClass("TimerActivation")]
    public class TimerActivation : SynchronizableObjectBase, INotifyPropertyChanged, IHasId, ICustomIsDeleted
    {
        /// <summary>
        /// These values are saved as integers in the Flags column, so existing numbers must not
        /// change.
        /// </summary>
        public enum ActivationType
        {
            Timer = 0,
            Reset = 1,
            Complete = 2,
            Delete = 3,
            Uncomplete = 4,
            Undelete = 5,
            Preset = 6,
            Adjustment = 7
        }

        protected TimerActivation(Repository repository)
        {
            _repository = repository;
        }

        [SavedProperty("ActivationId", PrimaryKey = true)]
        public virtual int DbId
        {
            get { return _dbId; }
            set { _dbId = value; }
        }
        
        private int _dbId = -1;
        private DateTime _startTime;
        private DateTime? _endTime;
        private TimerData _owner;
        /// <summary>
        /// Set by the Date, text and CommentText setters and cleared by Save. Assigning StartTime,
        /// EndTime or Duration directly does not set it.
        /// </summary>
        private bool _modified;
        private string _comment = string.Empty;
        private Repository _repository;

        [SavedProperty("StartTime")]
        [LorriNo.Core.Sync.SyncName("StartTime")]
        public virtual DateTime StartTime
        {
            get { return _startTime; }
            set
            {
                _startTime = value;
                NotifyChange();
            }
        }
        [SavedProperty("EndTime")]
        [LorriNo.Core.Sync.SyncName("EndTime")]
        public virtual DateTime? EndTime
        {
            get { return _endTime; }
            set
            {
                _endTime = value;
                NotifyChange();
            }
        }
        /// <summary>
        /// Both ends are truncated to whole seconds before subtracting. Example: a start at
        /// 10:00:00.900 and an end at 10:00:01.100 give 1 s, not 0.2 s. The value is null while
        /// there is no end time. The setter adds the value to the untruncated start time, and null
        /// clears the end.
        /// </summary>
        public virtual TimeSpan? Duration
        {
            get
            {
                return _endTime == null ? default(TimeSpan?) :
                    DateTimeUtil.TruncateToSeconds(_endTime.Value) - DateTimeUtil.TruncateToSeconds(_startTime);
            }
            set
            {
                _endTime = value.HasValue ? (_startTime + value.Value) : default(DateTime?);
                NotifyChange();
            }
        }
        /// <summary>
        /// Not saved directly; the Flags property stores it.
        /// </summary>
        private ActivationType _type;

        [LorriNo.Core.Sync.SyncName("Type")]
        public virtual ActivationType Type
        {
            get { return _type; }
            set { _type = value; }
        }
        
        public virtual bool Reset
        {
            get { return _type == ActivationType.Reset; }
        }
        [SavedProperty("Comment")]
        [LorriNo.Core.Sync.SyncName("Comment")]
        public virtual string Comment
        {
            get { return _comment; }
            // Comment and CommentText share one field. Only CommentText marks the entry modified,
            // and neither raises PropertyChanged.
            set { _comment = value; }

        }
        public virtual string CommentText
        {
            get { return _comment; }
            set
            {
                _comment = value;
                _modified = true;
            }
        }
        [SavedProperty("Flags")]
        private int Flags
        {
            // The saved integer is cast to ActivationType without range checks. A value outside
            // the enum shows no label in EndText.
            get { return (int)_type; }
            set { _type =(ActivationType)value;}
        }

        [SavedReference("TimerId")]
        [LorriNo.Core.Sync.SyncName("Owner", LinkTarget = typeof(TimerData), Role = SyncRole.Reference)]
        public virtual TimerData Owner
        {
            get { return _owner; }
            set { _owner = value; }
        }
        public virtual ImageSource TypeImage
        {
            get
            {
                return null;
            }
        }
        /// <summary>
        /// Moves the entry to another day while keeping its time of day and duration. Example: a
        /// start at 23:00 on day D with an end at 01:00 on D+1 (2 h), moved to day E, becomes 23:00
        /// on E to 01:00 on E+1. The duration is captured first because changing StartTime alone
        /// would change the computed duration. Each assignment triggers NotifyChange, so the owner
        /// recalculates twice.
        /// </summary>
        public virtual DateTime Date
        {
            get { return StartTime.Date; }
            set 
            {
                TimeSpan? duration = Duration;
                StartTime = value.Date + StartTime.TimeOfDay;
                if (duration.HasValue)
                {
                    EndTime = StartTime + duration.Value;
                }
                _modified = true;
            }
        }
        [TimeOfDayText]
        public virtual string StartText
        {
            get { return TimeSpanStringUtil.TimeOfDayToString(StartTime.TimeOfDay, CultureInfo.CurrentCulture); }
            set 
            {
                // Only the start's time of day changes. The end is then rebuilt from its time of
                // day: on the start's day, or on the next day when it is earlier than the new
                // start. Example: start 22:00 with end 01:00 puts the end on the following day.
                // Any longer span collapses to under a day. Owner must be set, because RecalcTimes
                // is called on it.
                TimeSpan time = TimeSpanStringUtil.ParseTimeOfDay(value, CultureInfo.CurrentCulture);
                StartTime = StartTime.Date + time;
                if (EndTime != null)
                {
                    if (EndTime.Value.TimeOfDay < time)
                    {
                        EndTime = StartTime.Date.AddDays(1) + EndTime.Value.TimeOfDay;
                    }
                    else
                    {
                        EndTime = StartTime.Date + EndTime.Value.TimeOfDay;
                    }
                }
                _modified = true;
                _owner.RecalcTimes();
            }
        }
        [TimeOfDayText(AllowNull = true)]
        public virtual string EndText
        {
            get
            {
                // Types other than Timer show a fixed label instead of a time. A Timer entry shows
                // "Running" while it is the owner's current activation, so Owner must be set for
                // Timer entries.
                switch (Type)
                {
                    case ActivationType.Timer:
                        if (_owner.CurrentActivation == this) return "Running";
                        break;
                    case ActivationType.Complete: return "Complete";
                    case ActivationType.Delete: return "Delete";
                    case ActivationType.Reset: return "Reset";
                    case ActivationType.Uncomplete: return "Undo Complete";
                    case ActivationType.Undelete: return "Undelete";
                    case ActivationType.Preset: return "Set Total";
                    case ActivationType.Adjustment: return "Adjustment";
                    default: break;
                }
                // A finished Timer entry shows its end time of day, and an entry without an end
                // shows an empty string.
                return EndTime == null ? string.Empty : TimeSpanStringUtil.TimeOfDayToString(EndTime.Value.TimeOfDay, CultureInfo.CurrentCulture);
            }
            set 
            { 
                // Input is ignored without an error when the field is read-only. An empty or blank
                // value clears the end time.
                if(EndTextReadOnly)
                {
                    return;
                }
                if (value == null || value.Trim().Length == 0)
                {
                    EndTime = default(DateTime?);
                }
                else
                {
                    TimeSpan time = TimeSpanStringUtil.ParseTimeOfDay(value, CultureInfo.CurrentCulture);
                    // A time strictly after the start goes on the same day, and an equal or
                    // earlier time goes on the next day. Example: start 09:00 and input "09:00"
                    // give an end 24 h later, which then makes EndTextReadOnly true.
                    if (time > StartTime.TimeOfDay)
                    {
                        EndTime = StartTime.Date + time;
                    }
                    else
                    {
                        EndTime = StartTime.AddDays(1).Date + time;
                    }
                }
                _modified = true;
                _owner.RecalcTimes();
            }
        }

        public virtual bool EndTextReadOnly
        {
            get 
            {
                // Read-only while running, for types other than Timer, or once the duration
                // reaches a day. A null Duration compares as false here.
                return _owner.CurrentActivation == this ||
                    _type != ActivationType.Timer || Duration >= TimeSpan.FromDays(1);
            }
        }

        [DurationText(AllowNull = true)]
        public virtual string DurationText
        {
            get
            {
                // Only Timer, Preset and Adjustment entries that have an end show a duration. It
                // is formatted from its days, hours, minutes and seconds.
                if ((_type == ActivationType.Timer || _type == ActivationType.Preset ||
                    _type == ActivationType.Adjustment) && Duration.HasValue)
                {
                    TimeSpan duration = Duration.Value;
                    return TimeSpanStringUtil.TimeSpanToString(new TimeSpan(duration.Days, duration.Hours, duration.Minutes, duration.Seconds));
                }
                return string.Empty;
            }
            set 
            {
                if (DurationTextReadOnly)
                {
                    return;
                }
                // Both branches set Duration, which moves EndTime relative to StartTime. Clearing
                // the text removes the end time.
                if (value == null || value.Trim().Length == 0)
                {
                    _modified = true;
                    Duration = default(TimeSpan?);
                }
                else
                {
                    TimeSpan time = TimeSpanStringUtil.ParseTimeSpan(value);
                    _modified = true;
                    Duration = time;
                }
            }
        }

        public virtual bool StartTimeReadOnly
        {
            // Only the running activation has a fixed start.
            get { return _owner.CurrentActivation == this; }
        }


        public virtual bool DurationTextReadOnly
        {
            get 
            { 
                // Editable only for Timer, Preset and Adjustment entries that are not currently
                // running.
                return _owner.CurrentActivation == this || (_type != ActivationType.Timer &&
                                                        _type != ActivationType.Preset &&
                                                        _type != ActivationType.Adjustment); 
            }
        }

        public virtual bool Modified
        {
            get { return _modified; }
        }
        /// <summary>
        /// Nothing is saved while the owner is still new, and Modified then stays true. Owner must
        /// be set.
        /// </summary>
        public virtual void Save()
        {
            if (_owner.IsNew)
            {
                return;
            }
            _repository.Save(this);
            _modified = false;
        }
        /// <summary>
        /// Raises every property that depends on the start or end, including the text forms, the
        /// read-only flags and Date, then has the owner recalculate its totals. The text setters
        /// call RecalcTimes again afterwards.
        /// </summary>
        private void NotifyChange()
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("StartText"));
                PropertyChanged(this, new PropertyChangedEventArgs("EndText"));
                PropertyChanged(this, new PropertyChangedEventArgs("DurationText"));
                PropertyChanged(this, new PropertyChangedEventArgs("StartTime"));
                PropertyChanged(this, new PropertyChangedEventArgs("EndTime"));
                PropertyChanged(this, new PropertyChangedEventArgs("Duration"));
                PropertyChanged(this, new PropertyChangedEventArgs("StartTimeReadOnly"));
                PropertyChanged(this, new PropertyChangedEventArgs("DurationTextReadOnly"));
                PropertyChanged(this, new PropertyChangedEventArgs("EndTextReadOnly"));
                PropertyChanged(this, new PropertyChangedEventArgs("Date"));
            }
            if (Owner != null)
            {
                Owner.RecalcTimes();
            }
        }

        #region INotifyPropertyChanged Members

        public virtual event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// An activation has no deleted state of its own: it counts as deleted only when its owner
        /// is deleted. Without an owner it is never deleted.
        /// </summary>
        bool ICustomIsDeleted.IsDeleted
        {
            get { return Owner != null && Owner.Deleted; }
        }
    }
}
