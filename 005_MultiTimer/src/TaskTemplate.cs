/*
 * Holds the persistable, synchronizable settings of a task: name, count direction, countdown
 * start, color, comment, sound file, client, project, billing rates and time estimate. Attributes
 * map properties to saved columns and sync names. Each setter raises PropertyChanged for its own
 * property and for any property derived from it. Direction, NotBillable and External have no
 * column of their own. They are packed into the integer Status and Flags bit fields, whose setters
 * unpack them and raise the dependent notifications.
 */
using System;
using LorriNo.Core.DataAccess;
using System.Windows.Media;
using System.ComponentModel;
using MultiTimer.Validators;
using LorriNo.Core.Sync;
using LorriNo.Wpf.Basic;

namespace MultiTimer
{
    [SavedClass("TaskTemplate")]
    public class TaskTemplate : SynchronizableObjectBase, INotifyPropertyChanged
    {
        protected TaskTemplate(Repository repository)
        {
            _repository = repository;
        }
        
        private TimerDirection _direction;

        /// <summary>
        /// DbId starts at -1 and is saved as the TimerId primary key.
        /// </summary>
        private int _dbId = -1;
        private string _taskName = string.Empty;
        private TimeSpan _countFrom;

        private Repository _repository;
        private SolidColorBrush _color = ColorHelper.Default;
        private string _comment = string.Empty;
        private string _soundFile = string.Empty;
        private bool _notBillable = false;
        private double _fixedRate = 0;
        private double _hourlyRate = 0;
        private TimeSpan? _timeEstimate = null;

        /// <summary>
        /// Lists and bound controls show the task name. It is empty until a name is set.
        /// </summary>
        public override string ToString()
        {
            return TaskName;
        }

        [SavedProperty("TimerId", PrimaryKey = true)]
        [LorriNo.Core.Sync.SyncName("LocalId", Role = SyncRole.LocalPrimaryKey)]
        public virtual int DbId
        {
            get { return _dbId; }
            set { _dbId = value; }
        }
        [LorriNo.Core.Sync.SyncName("Name")]
        [SavedProperty("Name")]
        public virtual string TaskName
        {
            get { return _taskName; }
            set 
            {
                _taskName = value;
                OnPropertyChanged("TaskName");
            }
        }

        /// <summary>
        /// Direction has a sync name but no SavedProperty. It is persisted through bit 4 of Status.
        /// </summary>
        [LorriNo.Core.Sync.SyncName("Direction")]
        public virtual TimerDirection Direction
        {
            get { return _direction; }
            set 
            {
                _direction = value; 
                OnPropertyChanged("Direction");
                // IsUp and IsDown are computed from _direction, so bindings to them refresh only
                // because of these extra notifications.
                OnPropertyChanged("IsUp");
                OnPropertyChanged("IsDown");
            }
        }

        [LorriNo.Core.Sync.SyncName("CountDownFrom")]
        [SavedProperty("StartFrom")]
        public virtual TimeSpan CountFrom
        {
            get { return _countFrom; }
            set 
            { 
                _countFrom = value;
                OnPropertyChanged("CountFrom");
                // CountFromText is also announced so anything bound to a text form of the value
                // refreshes.
                OnPropertyChanged("CountFromText");
            }
        }

        [SavedProperty("Color")]
        [LorriNo.Core.Sync.SyncName("Color", Serializer = typeof(LorriNo.Wpf.Sync.ColorSyncSerializer))]
        public virtual SolidColorBrush Brush
        {
            get { return _color; }
            set 
            {
                _color = value;
                OnPropertyChanged("Brush");
                // Color is derived from the brush, so it is announced as well.
                OnPropertyChanged("Color");
            }
        }

        [LorriNo.Core.Sync.SyncName("Comment")]
        [SavedProperty("Comment")]
        public virtual string Comment
        {
            get { return _comment; }
            set 
            {
                _comment = value;
                OnPropertyChanged("Comment");
            }
        }

        /// <summary>
        /// Maps Brush to a ColorHelper entry through ColorHelper.Find. When Find returns -1 because
        /// the brush is not in the list, the getter falls back to the entry for
        /// ColorHelper.Default. The setter only assigns Brush, which raises both Brush and Color.
        /// </summary>
        public virtual ColorHelper Color
        {
            get
            {
                int index = ColorHelper.Find(Brush);
                if (index != -1) return ColorHelper.Colors[index];
                else return ColorHelper.Colors[ColorHelper.Find(ColorHelper.Default)];
            }
            set
            {
                Brush = value.Brush;
            }
        }
        public virtual bool IsUp
        {
            get { return _direction == TimerDirection.Up; }
            // Routing the setter through Direction fires all three notifications. IsDown works the
            // same way by inverting IsUp.
            set { Direction = value ? TimerDirection.Up : TimerDirection.Down; }
        }

        public virtual bool IsDown
        {
            get { return !IsUp; }
            set { IsUp = !value; }
        }

        [LorriNo.Core.Sync.SyncName("CountdownEndSoundFile")]
        [SavedProperty("SoundFile")]
        [FileName(AllowEmpty = true)]
        public virtual string SoundFile
        {
            get { return _soundFile; }
            set { _soundFile = value; OnPropertyChanged("SoundFile"); }
        }

        [LorriNo.Core.Sync.SyncName("Client", LinkTarget = typeof(ClientData), Role = SyncRole.Reference)]
        [SavedReference("ClientId")]
        public virtual ClientData Client
        {
            get { return _client; }
            set { _client = value; OnPropertyChanged("Client"); }
        }

        [LorriNo.Core.Sync.SyncName("Project", LinkTarget = typeof(ProjectData), Role = SyncRole.Reference)]
        [SavedReference("ProjectId")]
        public virtual ProjectData Project
        {
            get { return _project; }
            set { _project = value; OnPropertyChanged("Project"); }
        }

        private ClientData _client;
        private ProjectData _project;

        /// <summary>
        /// Packs two flags into one saved integer: value 4 means counting down and value 8 means
        /// not billable. Example: a countdown that is not billable saves 4|8 = 12. Loading 12
        /// restores Down and NotBillable = true, while loading 0 gives Up and billable. Other bits
        /// are ignored and are dropped on the next save. The setter writes the fields directly and
        /// then raises the notifications itself.
        /// </summary>
        [SavedProperty("Status")]
        protected int Status
        {
            get { return (IsDown ? 4 : 0) | (_notBillable ? 8 : 0); }
            set 
            {
                _direction = (value & 4) == 0 ? TimerDirection.Up : TimerDirection.Down;
                _notBillable = (value & 8) == 0 ? false : true;
                OnPropertyChanged("Direction");
                OnPropertyChanged("IsUp");
                OnPropertyChanged("IsDown");
                OnPropertyChanged("NotBillable");
            }
        }
        /// <summary>
        /// Persisted only through bit 8 of Status.
        /// </summary>
        [LorriNo.Core.Sync.SyncName("NotBillable")]
        public virtual bool NotBillable
        {
            get { return _notBillable; }
            set { _notBillable = value; OnPropertyChanged("NotBillable"); }
        }
        [LorriNo.Core.Sync.SyncName("FixedRate")]
        [SavedProperty("FixedRate")]
        public virtual double FixedRate
        {
            get { return _fixedRate; }
            set { _fixedRate = value; OnPropertyChanged("FixedRate"); }
        }
        [LorriNo.Core.Sync.SyncName("HourlyRate")]
        [SavedProperty("HourlyRate")]
        public virtual double HourlyRate
        {
            get { return _hourlyRate; }
            set { _hourlyRate = value; OnPropertyChanged("HourlyRate"); }
        }
        [SavedProperty("TimeEstimate")]
        [LorriNo.Core.Sync.SyncName("TimeEstimate")]
        public virtual TimeSpan? TimeEstimate
        {
            get { return _timeEstimate; }
            set { _timeEstimate = value; OnPropertyChanged("TimeEstimate"); }
        }
        [LorriNo.Core.Sync.SyncName("External")]
        public virtual bool External
        {
            get { return _external; }
            // Flags is announced too because it is derived from _external.
            set { _external = value; OnPropertyChanged("External"); OnPropertyChanged("Flags"); }
        }
        /// <summary>
        /// Stores External as bit 1. A loaded value of 3 sets External to true, and the value is
        /// saved back as 1.
        /// </summary>
        [SavedProperty("Flags")]
        private int Flags
        {
            get { return _external ? 1 : 0; }
            set
            { 
                _external = (value & 1) == 0 ? false : true; 
                OnPropertyChanged("Flags"); 
                OnPropertyChanged("External");
            }
        }

        private bool _external = false;

        /// <summary>
        /// Called by every setter. Handlers run synchronously on the caller's thread.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public virtual event PropertyChangedEventHandler PropertyChanged;
    }
}
