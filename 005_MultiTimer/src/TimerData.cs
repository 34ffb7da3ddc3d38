/*
 * Holds one task's stored and synchronized values and derives its times from a list of timing rows
 * that is loaded lazily. Start, Stop, Reset, Preset and the Complete and Deleted setters each
 * append a row, save it at once for a stored task, and call RecalcTimes, which walks all rows to
 * rebuild the three cached totals and then raises change events for every time-derived property.
 * While a task runs, TaskUpdateTimer is expected to call UpdateTime, which ends a countdown at the
 * moment it reached zero. Editing follows PrepareToEdit, then SaveEdit inside the caller's
 * transaction or Rollback, which restores the remembered fields and timing values. Notifications
 * go through Notify and are dropped in technical mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using LorriNo.Core.ActionInterfaces;
using LorriNo.Core.DataAccess;
using LorriNo.Core.Sync;
using LorriNo.Core.Utils;
using LorriNo.Wpf.Basic;
using MultiTimer.Validators;

namespace MultiTimer
{
    /// <summary>
    /// A task and its time. Its timings are TimerActivation rows: Timer rows are the timed runs,
    /// Reset starts the since-reset total from zero, Preset and Adjustment add their Duration (the
    /// change they made) to the totals, and Complete, Delete and their undos record status changes.
    /// Complete, Deleted, the countdown direction and NotBillable are stored as Status bits 1, 2, 4
    /// and 8. While DomainTechnicalMode is on (during sync) the task notifies nobody, registers no
    /// timer and records no status timings.
    /// </summary>
    [SavedClass("TimerData")]
    public class TimerData : SynchronizableObjectBase, INotifyPropertyChanged, IHasId, IHasRollback
    {
        /// <summary>
        /// Names raised after every RecalcTimes; a new property derived from the totals or running
        /// state must be listed here to refresh in bindings.
        /// </summary>
        private static readonly string[] TimeProperties =
        {
            "TotalTime", "FullTotalTime", "TodaySinceReset", "HoursAndMinutesText", "SecondsText",
            "FullTotalHoursAndMinutesText", "FullTotalSecondsText", "TodaySinceResetHoursAndMinutesText",
            "TodaySinceResetSecondsText", "PercentComplete", "TotalRate", "TotalRateText", "TotalRateTextBig",
            "TotalRateTextSmall", "Running", "Stopped", "CurrentActivation", "CanStart", "CanStop",
            "CanComplete", "CanUndoComplete", "CanReset", "CanPreset"
        };

        private readonly IFactory<TimerActivation> _activationFactory;
        private readonly Repository _repository;
        private readonly ITaskNotificationsCoordinator _notifications;
        private readonly TaskUpdateTimer _updates;
        private readonly DomainTechnicalMode _technicalMode;

        /// <summary>
        /// -1 marks a task not yet stored.
        /// </summary>
        private int _dbId = -1;
        private string _taskName = string.Empty;
        private TimerDirection _direction;
        private TimeSpan _countFrom;
        private SolidColorBrush _brush = ColorHelper.Default;
        private string _comment = string.Empty;
        private string _soundFile = string.Empty;
        private bool _complete;
        private bool _deleted;
        private bool _notBillable;
        private double _fixedRate;
        private double _hourlyRate;
        private TimeSpan? _timeEstimate;
        private int _order;
        private DateTime? _createdAt;
        private int? _centralSourceId;
        private ClientData _client;
        private ProjectData _project;

        private ObservableCollection<TimerActivation> _activations;
        /// <summary>
        /// False for report and sync copies: LoadActivations and DropActivations then leave the
        /// given timings alone.
        /// </summary>
        private bool _manageActivations = true;
        /// <summary>
        /// The Timer row with no EndTime; Running is true exactly while this is set.
        /// </summary>
        private TimerActivation _currentActivation;
        /// <summary>
        /// The three totals are cached by RecalcTimes and read by every text and rate property.
        /// </summary>
        private TimeSpan _totalTime;
        private TimeSpan _fullTotalTime;
        private TimeSpan _todaySinceReset;

        /// <summary>
        /// Non-null only between PrepareToEdit and ClearRollback; Rollback does nothing while they
        /// are null.
        /// </summary>
        private Dictionary<string, object> _oldValues;
        private List<KeyValuePair<TimerActivation, object[]>> _oldActivations;

        protected TimerData(IFactory<TimerActivation> activationFactory, Repository repository, ITaskNotificationsCoordinator notifications, TaskUpdateTimer updates, DomainTechnicalMode technicalMode)
        {
            _activationFactory = activationFactory;
            _repository = repository;
            _notifications = notifications;
            _updates = updates;
            _technicalMode = technicalMode;
        }

        /// <summary>
        /// Name and time, e.g. "Design (1:05:12)"; a task without a name still shows its time.
        /// </summary>
        public override string ToString()
        {
            // Example: TaskName "Design" with 1 hour 5 minutes 12 seconds shown gives "Design
            // (1:05:12)"; a countdown shows its time left.
            return TaskName + " (" + HoursAndMinutesText + SecondsText + ")";
        }

        private bool Technical
        {
            get { return _technicalMode.IsInTechnicalMode; }
        }

        private void Notify(Action<ITaskNotificationsCoordinator> notification)
        {
            // In technical mode every notification is skipped, so sync changes reach no handler.
            if (!Technical)
                notification(_notifications);
        }

        #region Timing

        public virtual void Start()
        {
            if (!CanStart)
                return;
            // Creating the row reads Activations, which loads the stored timings first if they
            // were dropped.
            _currentActivation = AddActivation(TimerActivation.ActivationType.Timer, null, DateTime.Now);
            // Registering only when not yet registered keeps one update per tick for the task.
            if (!Technical && !_updates.IsRegistered(this))
                _updates.RegisterForUpdate(this);
            SaveActivation(_currentActivation);
            RecalcTimes();
            Notify(n => n.NotifyTaskStarted(this));
        }

        public virtual void Stop()
        {
            StopAt(DateTime.Now);
        }

        /// <summary>
        /// Ends the running timing at stopTime, or at its start if stopTime is earlier.
        /// </summary>
        public virtual void StopAt(DateTime stopTime)
        {
            TimerActivation running = _currentActivation;
            if (running == null)
                return;
            _currentActivation = null;
            // Example: a timing started at 10:00:05 and asked to stop at 10:00:00 ends at
            // 10:00:05, a zero-length timing that RecalcTimes skips.
            running.EndTime = stopTime < running.StartTime ? running.StartTime : stopTime;
            // Unregistering is done in technical mode too, so a stopped task never keeps its tick.
            _updates.UnregisterForUpdate(this);
            SaveActivation(running);
            RecalcTimes();
            Notify(n => n.NotifyTaskStopped(this));
        }

        /// <summary>
        /// Called every second while running; a countdown that reached zero stops at the moment it
        /// did.
        /// </summary>
        public virtual void UpdateTime()
        {
            RecalcTimes();
            // The totals are truncated to seconds, so the check can find the countdown a little
            // past zero. Example: CountFrom 25:00 and since-reset 25:03 stop the task 3 seconds
            // before now, at exactly 25:00.
            if (IsDown && Running && _totalTime >= _countFrom)
            {
                // StopAt clears CurrentActivation, so this branch runs once per countdown; the
                // stopped notification comes before the countdown ended one.
                StopAt(DateTime.Now - (_totalTime - _countFrom));
                Notify(n => n.NotifyCountdownEnded(this));
            }
        }

        /// <summary>
        /// The since-reset total starts again from zero; a running task goes on timing from now.
        /// </summary>
        public virtual void Reset()
        {
            if (!CanReset)
                return;
            // One timestamp for all rows: the closed timing, the Reset row and the new timing
            // share it, and since RecalcTimes sorts with a stable OrderBy, rows with equal start
            // times keep this order.
            DateTime now = DateTime.Now;
            TimerActivation running = _currentActivation;
            if (running != null)
            {
                _currentActivation = null;
                running.EndTime = now;
                SaveActivation(running);
            }
            SaveActivation(AddActivation(TimerActivation.ActivationType.Reset, null, now));
            // A running task stays running, so neither a started nor a stopped notification is
            // sent.
            if (running != null)
            {
                _currentActivation = AddActivation(TimerActivation.ActivationType.Timer, null, now);
                SaveActivation(_currentActivation);
            }
            RecalcTimes();
        }

        /// <summary>
        /// Adds setTo to the totals, or with setTotal makes it the full total.
        /// </summary>
        public virtual void Preset(TimeSpan setTo, bool setTotal)
        {
            if (!CanPreset)
                return;
            // Recalculating first makes _fullTotalTime current, including a timing still running.
            RecalcTimes();
            // Example: full total 2:00 and Preset(3:30, true) records a Preset row of +1:30;
            // Preset(0:10, false) records an Adjustment of +0:10. Both add to since-reset and full
            // totals.
            TimeSpan change = setTotal ? setTo - _fullTotalTime : setTo;
            SaveActivation(AddActivation(setTotal ? TimerActivation.ActivationType.Preset : TimerActivation.ActivationType.Adjustment, change, DateTime.Now));
            RecalcTimes();
        }

        public virtual void SetTime(TimeSpan totalTime)
        {
            Preset(totalTime, true);
        }

        private TimerActivation AddActivation(TimerActivation.ActivationType type, TimeSpan? duration, DateTime start)
        {
            TimerActivation activation = _activationFactory.Create();
            activation.Type = type;
            activation.StartTime = start;
            if (duration.HasValue)
                activation.Duration = duration;
            activation.Owner = this;
            Activations.Add(activation);
            return activation;
        }

        /// <summary>
        /// Timings of a task not yet stored are saved with it by SaveEdit.
        /// </summary>
        private void SaveActivation(TimerActivation activation)
        {
            // A stored task writes each new or ended timing at once through the repository; a new
            // task keeps it in memory for SaveEdit.
            if (!IsNew)
                _repository.SurprizeUpdate(o => activation.Save());
        }

        /// <summary>
        /// Walks the timings in start order: Timer rows add their time (up to now while running),
        /// Reset zeroes the since-reset totals, Preset and Adjustment add their Duration.
        /// TodaySinceReset is the since-reset time that falls today.
        /// </summary>
        public virtual void RecalcTimes()
        {
            // Without loaded timings the cached totals keep their last values and no events are
            // raised.
            if (_activations == null)
                return;
            // Now is truncated to seconds like each timing, so totals move in whole seconds.
            DateTime now = DateTimeUtil.TruncateToSeconds(DateTime.Now);
            DateTime today = now.Date;
            TimeSpan sinceReset = TimeSpan.Zero, full = TimeSpan.Zero, todaySinceReset = TimeSpan.Zero;
            // Sorted by start time over a copy, so a Reset affects only timings that started after
            // it.
            foreach (TimerActivation activation in _activations.OrderBy(a => a.StartTime).ToList())
            {
                switch (activation.Type)
                {
                    case TimerActivation.ActivationType.Timer:
                        DateTime start = DateTimeUtil.TruncateToSeconds(activation.StartTime);
                        // An open timing counts up to now, which is how a running task's totals
                        // grow with each UpdateTime.
                        DateTime end = activation.EndTime.HasValue ? DateTimeUtil.TruncateToSeconds(activation.EndTime.Value) : now;
                        // Zero or negative timings add nothing, e.g. one clamped by StopAt.
                        if (end <= start)
                            break;
                        sinceReset += end - start;
                        full += end - start;
                        // Only the part after midnight counts for today. Example: 23:30 yesterday
                        // to 00:45 today adds 1:15 to both totals and 0:45 to TodaySinceReset.
                        if (end > today)
                            todaySinceReset += end - (start > today ? start : today);
                        break;
                    case TimerActivation.ActivationType.Reset:
                        sinceReset = TimeSpan.Zero;
                        todaySinceReset = TimeSpan.Zero;
                        break;
                    case TimerActivation.ActivationType.Preset:
                    case TimerActivation.ActivationType.Adjustment:
                        // Preset and Adjustment rows count for today when made today; Complete,
                        // Delete and their undo rows fall through the switch and change nothing.
                        TimeSpan change = activation.Duration ?? TimeSpan.Zero;
                        sinceReset += change;
                        full += change;
                        if (activation.StartTime.Date == today)
                            todaySinceReset += change;
                        break;
                }
            }
            _totalTime = sinceReset;
            _fullTotalTime = full;
            _todaySinceReset = todaySinceReset;
            // Raised even when no value changed, because Running and the Can properties also
            // depend on CurrentActivation.
            foreach (string property in TimeProperties)
                OnPropertyChanged(property);
        }

        /// <summary>
        /// Like RecalcTimes, but loads the timings first when they aren't.
        /// </summary>
        public virtual void ForceRecalcTimes()
        {
            if (_activations == null)
                LoadActivations();
            RecalcTimes();
        }

        public virtual void SortActivations()
        {
            // Reading Activations loads the timings if needed; the rows are moved within the same
            // collection so bindings to it stay attached.
            List<TimerActivation> sorted = Activations.OrderBy(a => a.StartTime).ToList();
            for (int i = 0; i < sorted.Count; i++)
                _activations.Move(_activations.IndexOf(sorted[i]), i);
        }

        /// <summary>
        /// Report and sync copies keep the timings they are given and never load or save their own.
        /// </summary>
        public virtual void DontManageActivations()
        {
            _manageActivations = false;
            // An empty collection keeps the Activations getter from ever loading from the
            // repository for this copy.
            if (_activations == null)
                _activations = new ObservableCollection<TimerActivation>();
        }

        /// <summary>
        /// Releases the timings; the totals keep their last values until the timings load again.
        /// </summary>
        public virtual void DropActivations()
        {
            // A copy that doesn't manage its timings keeps them, since it couldn't load them
            // again.
            if (_manageActivations)
                _activations = null;
        }

        /// <summary>
        /// Reads the timings; an open Timer timing makes the task running again.
        /// </summary>
        public virtual void LoadActivations()
        {
            if (!_manageActivations)
                return;
            // A new task has nothing stored yet, so it starts with an empty list instead of a
            // repository query.
            _activations = new ObservableCollection<TimerActivation>(IsNew ? new List<TimerActivation>() : _repository.FindActivations(this));
            // The last open Timer row in the repository's order becomes the running timing, so a
            // task left running keeps timing after loading.
            _currentActivation = _activations.LastOrDefault(a => a.Type == TimerActivation.ActivationType.Timer && a.EndTime == null);
            if (_currentActivation != null && !Technical && !_updates.IsRegistered(this))
                _updates.RegisterForUpdate(this);
            OnPropertyChanged("Activations");
            RecalcTimes();
        }

        public virtual IList<TimerActivation> Activations
        {
            get
            {
                // Lazy: a dropped or never loaded list is read again on first use.
                if (_activations == null)
                    LoadActivations();
                return _activations;
            }
        }

        /// <summary>
        /// The open Timer timing, or null when stopped.
        /// </summary>
        public virtual TimerActivation CurrentActivation
        {
            get { return _currentActivation; }
        }

        #endregion

        #region Editing

        public virtual void Save()
        {
            // Saves only the task's own values; the timings are saved by SaveActivation or
            // SaveEdit.
            _repository.Save(this);
        }

        /// <summary>
        /// Remembers the values and timings that Rollback restores.
        /// </summary>
        public virtual void PrepareToEdit()
        {
            // Keys are the field names; values are raw field values, so Rollback can write the
            // fields without the setters' side effects.
            _oldValues = new Dictionary<string, object>
            {
                { "TaskName", _taskName }, { "Direction", _direction }, { "CountFrom", _countFrom },
                { "Brush", _brush }, { "Comment", _comment }, { "SoundFile", _soundFile },
                { "Complete", _complete }, { "Deleted", _deleted }, { "NotBillable", _notBillable },
                { "FixedRate", _fixedRate }, { "HourlyRate", _hourlyRate }, { "TimeEstimate", _timeEstimate },
                { "Order", _order }, { "CreatedAt", _createdAt }, { "CentralSourceId", _centralSourceId },
                { "Client", _client }, { "Project", _project }
            };
            // For each timing the row object and its StartTime, EndTime, Comment and Type are
            // remembered; timings added later aren't in the list.
            _oldActivations = Activations.Select(a => new KeyValuePair<TimerActivation, object[]>(
                a, new object[] { a.StartTime, a.EndTime, a.Comment, a.Type })).ToList();
        }

        /// <summary>
        /// Saves the task, then its new and changed timings, in the caller's transaction.
        /// </summary>
        public virtual void SaveEdit()
        {
            // Captured before saving, because after Save the task counts as stored.
            bool wasNew = IsNew;
            _repository.Save(this);
            foreach (TimerActivation activation in Activations)
            {
                // DbId 0 or less marks a row never stored; Modified marks a stored row changed
                // during the edit.
                if (activation.DbId <= 0 || activation.Modified)
                    activation.Save();
            }
            // The edited notification waits for the commit, so handlers don't see a change that
            // rolls back; a new task is left to its creation notification.
            if (!wasNew)
                _repository.CallOnCommit(() => Notify(n => n.NotifyTaskEdited(this)));
        }

        /// <summary>
        /// Restores what PrepareToEdit remembered; the timer follows the restored timings.
        /// </summary>
        public virtual void Rollback()
        {
            if (_oldValues == null)
                return;
            // Fields are written directly, so no status timings are recorded and no per-field
            // event is raised here.
            _taskName = (string)_oldValues["TaskName"];
            _direction = (TimerDirection)_oldValues["Direction"];
            _countFrom = (TimeSpan)_oldValues["CountFrom"];
            _brush = (SolidColorBrush)_oldValues["Brush"];
            _comment = (string)_oldValues["Comment"];
            _soundFile = (string)_oldValues["SoundFile"];
            _complete = (bool)_oldValues["Complete"];
            _deleted = (bool)_oldValues["Deleted"];
            _notBillable = (bool)_oldValues["NotBillable"];
            _fixedRate = (double)_oldValues["FixedRate"];
            _hourlyRate = (double)_oldValues["HourlyRate"];
            _timeEstimate = (TimeSpan?)_oldValues["TimeEstimate"];
            _order = (int)_oldValues["Order"];
            _createdAt = (DateTime?)_oldValues["CreatedAt"];
            _centralSourceId = (int?)_oldValues["CentralSourceId"];
            _client = (ClientData)_oldValues["Client"];
            _project = (ProjectData)_oldValues["Project"];

            // Taken before the timings are replaced, to find out below whether the restore starts
            // or stops the task.
            bool wasRunning = Running;
            // The list is rebuilt from the remembered rows, which drops timings added during the
            // edit.
            _activations = new ObservableCollection<TimerActivation>(_oldActivations.Select(a => a.Key));
            foreach (KeyValuePair<TimerActivation, object[]> old in _oldActivations)
            {
                old.Key.StartTime = (DateTime)old.Value[0];
                old.Key.EndTime = (DateTime?)old.Value[1];
                old.Key.Comment = (string)old.Value[2];
                old.Key.Type = (TimerActivation.ActivationType)old.Value[3];
            }
            // The running timing follows the restored rows, and the update registration follows
            // it.
            _currentActivation = _activations.LastOrDefault(a => a.Type == TimerActivation.ActivationType.Timer && a.EndTime == null);
            if (_currentActivation == null)
                _updates.UnregisterForUpdate(this);
            else if (!Technical && !_updates.IsRegistered(this))
                _updates.RegisterForUpdate(this);
            // An empty property name tells bindings that every property changed.
            OnPropertyChanged(string.Empty);
            RecalcTimes();
            // Example: stopping the task in the edit dialog and cancelling reopens its timing, so
            // a started notification is sent.
            if (wasRunning != Running)
                Notify(n => { if (Running) n.NotifyTaskStarted(this); else n.NotifyTaskStopped(this); });
            // Cleared before the edited notification, so handlers already see the task outside an
            // edit.
            ClearRollback();
            Notify(n => n.NotifyTaskEdited(this));
        }

        public virtual void ClearRollback()
        {
            _oldValues = null;
            _oldActivations = null;
        }

        IDictionary<string, object> IHasRollback.GetOldValues()
        {
            // Null outside an edit.
            return _oldValues;
        }

        /// <summary>
        /// Exchanges the places of two tasks in the list.
        /// </summary>
        public virtual void Swap(TimerData with)
        {
            // Only the Order values are exchanged; nothing is saved and no list is reordered here.
            int order = Order;
            Order = with.Order;
            with.Order = order;
        }

        #endregion

        #region Stored and synchronized values

        [SavedProperty("TimerId", PrimaryKey = true)]
        [SyncName("LocalId", Role = SyncRole.LocalPrimaryKey)]
        public virtual int DbId
        {
            get { return _dbId; }
            protected set { _dbId = value; }
        }

        [SavedProperty("Name")]
        [SyncName("Name")]
        public virtual string TaskName
        {
            get { return _taskName; }
            set { _taskName = value; OnPropertyChanged("TaskName"); }
        }

        [SyncName("Direction")]
        public virtual TimerDirection Direction
        {
            get { return _direction; }
            set
            {
                _direction = value;
                OnPropertyChanged("Direction");
                OnPropertyChanged("IsUp");
                OnPropertyChanged("IsDown");
                RecalcTimes();
            }
        }

        public virtual bool IsUp
        {
            get { return _direction == TimerDirection.Up; }
            // Any Direction other than Up counts as counting down.
            set { Direction = value ? TimerDirection.Up : TimerDirection.Down; }
        }

        public virtual bool IsDown
        {
            get { return !IsUp; }
            set { IsUp = !value; }
        }

        [SavedProperty("StartFrom")]
        [SyncName("CountDownFrom")]
        public virtual TimeSpan CountFrom
        {
            get { return _countFrom; }
            set { _countFrom = value; OnPropertyChanged("CountFrom"); RecalcTimes(); }
        }

        [SavedProperty("Color")]
        [SyncName("Color", Serializer = typeof(LorriNo.Wpf.Sync.ColorSyncSerializer))]
        public virtual SolidColorBrush Brush
        {
            get { return _brush; }
            set { _brush = value; OnPropertyChanged("Brush"); OnPropertyChanged("Color"); }
        }

        /// <summary>
        /// The palette entry of Brush, or the default entry for a colour outside the palette.
        /// </summary>
        public virtual ColorHelper Color
        {
            get
            {
                // Example: a brush not in the palette makes Find return -1, and the palette entry
                // for ColorHelper.Default is returned instead.
                int index = ColorHelper.Find(Brush);
                return ColorHelper.Colors[index != -1 ? index : ColorHelper.Find(ColorHelper.Default)];
            }
            set { Brush = value.Brush; }
        }

        public virtual IList<ColorHelper> AllColors
        {
            get { return ColorHelper.Colors; }
        }

        [SavedProperty("Comment")]
        [SyncName("Comment")]
        public virtual string Comment
        {
            get { return _comment; }
            set { _comment = value; OnPropertyChanged("Comment"); }
        }

        [SavedProperty("SoundFile")]
        [SyncName("CountdownEndSoundFile")]
        [FileName(AllowEmpty = true)]
        public virtual string SoundFile
        {
            get { return _soundFile; }
            set { _soundFile = value; OnPropertyChanged("SoundFile"); }
        }

        /// <summary>
        /// Completing stops the task; both directions are recorded as timings.
        /// </summary>
        [SyncName("Complete")]
        public virtual bool Complete
        {
            get { return _complete; }
            set
            {
                // Setting the same value does nothing, so no duplicate Complete or Uncomplete row
                // is recorded.
                if (_complete == value)
                    return;
                if (!Technical)
                {
                    // The task is stopped before the flag is set, while Stop can still end the
                    // timing, and the Complete row is added after it.
                    if (value)
                        Stop();
                    SaveActivation(AddActivation(value ? TimerActivation.ActivationType.Complete : TimerActivation.ActivationType.Uncomplete, null, DateTime.Now));
                }
                _complete = value;
                OnPropertyChanged("Complete");
                RecalcTimes();
                // Sent for both completing and undoing; handlers read Complete to tell which.
                Notify(n => n.NotifyTaskCompleted(this));
            }
        }

        /// <summary>
        /// A soft delete: the task stops and stays stored, marked deleted.
        /// </summary>
        [SyncName("Deleted")]
        public virtual bool Deleted
        {
            get { return _deleted; }
            set
            {
                if (_deleted == value)
                    return;
                if (!Technical)
                {
                    if (value)
                        Stop();
                    // Like Complete: stop first, then a Delete or Undelete row.
                    SaveActivation(AddActivation(value ? TimerActivation.ActivationType.Delete : TimerActivation.ActivationType.Undelete, null, DateTime.Now));
                }
                _deleted = value;
                OnPropertyChanged("Deleted");
                RecalcTimes();
                Notify(n => n.NotifyTaskDeleted(this));
            }
        }

        [SyncName("NotBillable")]
        public virtual bool NotBillable
        {
            get { return _notBillable; }
            set { _notBillable = value; OnPropertyChanged("NotBillable"); RecalcTimes(); }
        }

        /// <summary>
        /// Packed column: bit 1 Complete, 2 Deleted, 4 counting down, 8 not billable. Loading sets
        /// the fields without recording timings.
        /// </summary>
        [SavedProperty("Status")]
        protected int Status
        {
            // Example: a completed, not billable task counting up gives 1 | 8 = 9.
            get { return (_complete ? 1 : 0) | (_deleted ? 2 : 0) | (IsDown ? 4 : 0) | (_notBillable ? 8 : 0); }
            set
            {
                _complete = (value & 1) != 0;
                _deleted = (value & 2) != 0;
                // Example: 6 means deleted and counting down, not complete, billable.
                _direction = (value & 4) != 0 ? TimerDirection.Down : TimerDirection.Up;
                _notBillable = (value & 8) != 0;
                // Loading sets four values at once, so one event for all properties is raised.
                OnPropertyChanged(string.Empty);
            }
        }

        [SavedProperty("FixedRate")]
        [SyncName("FixedRate")]
        public virtual double FixedRate
        {
            get { return _fixedRate; }
            set { _fixedRate = value; OnPropertyChanged("FixedRate"); RecalcTimes(); }
        }

        [SavedProperty("HourlyRate")]
        [SyncName("HourlyRate")]
        public virtual double HourlyRate
        {
            get { return _hourlyRate; }
            set { _hourlyRate = value; OnPropertyChanged("HourlyRate"); RecalcTimes(); }
        }

        [SavedProperty("TimeEstimate")]
        [SyncName("TimeEstimate")]
        public virtual TimeSpan? TimeEstimate
        {
            get { return _timeEstimate; }
            set { _timeEstimate = value; OnPropertyChanged("TimeEstimate"); RecalcTimes(); }
        }

        [SavedProperty("Order")]
        [SyncName("Order")]
        public virtual int Order
        {
            get { return _order; }
            set { _order = value; OnPropertyChanged("Order"); }
        }

        [SavedReference("ClientId")]
        [SyncName("Client", LinkTarget = typeof(ClientData), Role = SyncRole.Reference)]
        public virtual ClientData Client
        {
            get { return _client; }
            set { _client = value; OnPropertyChanged("Client"); OnPropertyChanged("ClientName"); }
        }

        [SavedReference("ProjectId")]
        [SyncName("Project", LinkTarget = typeof(ProjectData), Role = SyncRole.Reference)]
        public virtual ProjectData Project
        {
            get { return _project; }
            set { _project = value; OnPropertyChanged("Project"); OnPropertyChanged("ProjectName"); }
        }

        public virtual string ClientName
        {
            get { return _client == null ? string.Empty : _client.Name; }
        }

        public virtual string ProjectName
        {
            get { return _project == null ? string.Empty : _project.Name; }
        }

        [SavedProperty("CreatedAt", Nullable = true)]
        [SyncName("CreatedAt")]
        public virtual DateTime? CreatedAt
        {
            get { return _createdAt; }
            set
            {
                _createdAt = value;
                OnPropertyChanged("CreatedAt");
                OnPropertyChanged("CreatedAtDate");
                OnPropertyChanged("CreatedAtDateText");
                OnPropertyChanged("CreatedAtTime");
                OnPropertyChanged("CreatedAtTimeText");
            }
        }

        public virtual DateTime? CreatedAtDate
        {
            get { return _createdAt.HasValue ? _createdAt.Value.Date : (DateTime?)null; }
            // The time of day is kept. Example: CreatedAt 5 March 14:20, setting date 7 March
            // gives 7 March 14:20; null clears CreatedAt.
            set { CreatedAt = value.HasValue ? value.Value.Date + (CreatedAtTime ?? TimeSpan.Zero) : (DateTime?)null; }
        }

        public virtual string CreatedAtDateText
        {
            get { return _createdAt.HasValue ? _createdAt.Value.ToShortDateString() : string.Empty; }
        }

        public virtual TimeSpan? CreatedAtTime
        {
            get { return _createdAt.HasValue ? _createdAt.Value.TimeOfDay : (TimeSpan?)null; }
            // Without a date today is used; a null time gives midnight, so CreatedAt stays set.
            set { CreatedAt = (CreatedAtDate ?? DateTime.Today) + (value ?? TimeSpan.Zero); }
        }

        [TimeOfDayText(AllowNull = true)]
        public virtual string CreatedAtTimeText
        {
            get { return _createdAt.HasValue ? TimeSpanStringUtil.TimeOfDayToString(CreatedAtTime, CultureInfo.CurrentCulture) : string.Empty; }
            // Blank or whitespace text sets the time to midnight of the current date, or of today
            // when none is set.
            set { CreatedAtTime = string.IsNullOrEmpty(value) || value.Trim().Length == 0 ? (TimeSpan?)null : TimeSpanStringUtil.ParseTimeOfDay(value, CultureInfo.CurrentCulture); }
        }

        /// <summary>
        /// The central source the task last came from in a sync.
        /// </summary>
        [SavedProperty("CentralSourceId", Nullable = true)]
        public virtual int? CentralSourceId
        {
            get { return _centralSourceId; }
            set { _centralSourceId = value; OnPropertyChanged("CentralSourceId"); }
        }

        #endregion

        #region Totals and state

        /// <summary>
        /// Time since the last reset; setting it records an adjustment.
        /// </summary>
        [SyncName("SinceReset", Role = SyncRole.OutOnly)]
        public virtual TimeSpan TotalTime
        {
            get { return _totalTime; }
            // Since-reset becomes value through an Adjustment of the difference. Example:
            // since-reset 0:40 set to 1:00 records +0:20, which also raises the full total by
            // 0:20.
            set { Preset(value - _totalTime, false); }
        }

        [SyncName("TotalTime", Role = SyncRole.OutOnly)]
        public virtual TimeSpan FullTotalTime
        {
            get { return _fullTotalTime; }
        }

        [SyncName("TodaySinceReset", Role = SyncRole.OutOnly)]
        public virtual TimeSpan TodaySinceReset
        {
            get { return _todaySinceReset; }
        }

        [SyncName("TimingEvents", Role = SyncRole.OutOnly)]
        protected int TimingEvents
        {
            // Counts every row type, not only Timer rows, and loads the timings if needed.
            get { return Activations.Count; }
        }

        /// <summary>
        /// What the task shows: the time left of a countdown, otherwise the time since reset.
        /// </summary>
        private TimeSpan ShownTime
        {
            get
            {
                if (!IsDown)
                    return _totalTime;
                // Example: CountFrom 0:25:00 and since-reset 0:10:30 show 0:14:30; past the end it
                // shows 0:00:00, never a negative time.
                return _countFrom > _totalTime ? _countFrom - _totalTime : TimeSpan.Zero;
            }
        }

        private static string HoursAndMinutes(TimeSpan time)
        {
            // Whole hours from TotalHours, so days fold into hours. Example: 26.5 hours gives
            // "26:30"; minus 1:05:30 gives "-1:05".
            return (time < TimeSpan.Zero ? "-" : string.Empty) + ((int)Math.Abs(time.TotalHours)).ToString(CultureInfo.CurrentCulture)
                + ":" + Math.Abs(time.Minutes).ToString("00", CultureInfo.CurrentCulture);
        }

        private static string Seconds(TimeSpan time)
        {
            // The sign goes only on the hours part, so seconds always show as two digits, e.g.
            // ":30".
            return ":" + Math.Abs(time.Seconds).ToString("00", CultureInfo.CurrentCulture);
        }

        public virtual string HoursAndMinutesText
        {
            get { return HoursAndMinutes(ShownTime); }
        }

        public virtual string SecondsText
        {
            get { return Seconds(ShownTime); }
        }

        public virtual string FullTotalHoursAndMinutesText
        {
            get { return HoursAndMinutes(_fullTotalTime); }
        }

        public virtual string FullTotalSecondsText
        {
            get { return Seconds(_fullTotalTime); }
        }

        public virtual string TodaySinceResetHoursAndMinutesText
        {
            get { return HoursAndMinutes(_todaySinceReset); }
        }

        public virtual string TodaySinceResetSecondsText
        {
            get { return Seconds(_todaySinceReset); }
        }

        /// <summary>
        /// Progress of a countdown, otherwise of the time estimate; 0 without either, at most 100.
        /// </summary>
        public virtual double PercentComplete
        {
            get
            {
                double percent = 0;
                // Example: a 30-minute countdown with 15 minutes done gives 50; counting up with
                // an estimate of 2 hours and a full total of 3 hours gives 150, capped to 100.
                if (IsDown && _countFrom > TimeSpan.Zero)
                    percent = 100 * _totalTime.TotalSeconds / _countFrom.TotalSeconds;
                else if (!IsDown && _timeEstimate.HasValue && _timeEstimate.Value > TimeSpan.Zero)
                    percent = 100 * _fullTotalTime.TotalSeconds / _timeEstimate.Value.TotalSeconds;
                return Math.Max(0, Math.Min(100, percent));
            }
        }

        /// <summary>
        /// The fixed rate plus the hourly rate for the full total time; 0 when not billable.
        /// </summary>
        public virtual double TotalRate
        {
            // Example: fixed 50, hourly 20 and a full total of 1.5 hours give 80; a not billable
            // task gives 0 whatever its rates.
            get { return _notBillable ? 0 : _fixedRate + _hourlyRate * _fullTotalTime.TotalHours; }
        }

        public virtual string TotalRateText
        {
            get { return TotalRate.ToString("C", CultureInfo.CurrentCulture); }
        }

        /// <summary>
        /// The currency text up to the decimal separator, e.g. "$12" of "$12.50".
        /// </summary>
        public virtual string TotalRateTextBig
        {
            get
            {
                string text = TotalRateText;
                // The last separator is used, so grouping marks before it stay in the big part; a
                // currency text without the separator returns whole, leaving TotalRateTextSmall
                // empty.
                int separator = text.LastIndexOf(NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator, StringComparison.Ordinal);
                return separator < 0 ? text : text.Substring(0, separator);
            }
        }

        /// <summary>
        /// The rest of the currency text, e.g. ".50" of "$12.50".
        /// </summary>
        public virtual string TotalRateTextSmall
        {
            // The two parts always join back into TotalRateText.
            get { return TotalRateText.Substring(TotalRateTextBig.Length); }
        }

        public virtual bool Running
        {
            get { return _currentActivation != null; }
        }

        public virtual bool Stopped
        {
            get { return !Running; }
        }

        public virtual bool IsNew
        {
            // Any DbId of 0 or less counts as not stored, including the initial -1.
            get { return DbId <= 0; }
        }

        public virtual bool IsExisting
        {
            get { return !IsNew; }
        }

        public virtual bool CanStart
        {
            // Completed and deleted tasks can't start; Start, Reset and Preset check these flags
            // and return without a change.
            get { return !Running && !_complete && !_deleted; }
        }

        public virtual bool CanStop
        {
            get { return Running; }
        }

        public virtual bool CanComplete
        {
            get { return !_complete && !_deleted; }
        }

        public virtual bool CanUndoComplete
        {
            get { return _complete && !_deleted; }
        }

        public virtual bool CanReset
        {
            get { return !_complete && !_deleted; }
        }

        public virtual bool CanPreset
        {
            get { return !_complete && !_deleted; }
        }

        #endregion

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Raised in technical mode too; only the task notifications are held back there.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual event PropertyChangedEventHandler PropertyChanged;
    }
}
