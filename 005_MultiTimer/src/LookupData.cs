/*
 * Base for client and project pick-list entries. It holds the name and the two switches, raises
 * PropertyChanged on each change for bound views, and leaves the in-use check and the keyed DbId
 * mapping to subclasses, which pass in the repository that check queries.
 */
using System.ComponentModel;
using LorriNo.Core.DataAccess;
using LorriNo.Core.Sync;

namespace MultiTimer
{
    /// <summary>
    /// What ClientData and ProjectData share: a named pick-list entry that tasks and templates
    /// refer to. Inactive and External are stored as Flags bits 1 and 2.
    /// </summary>
    public abstract class LookupData : SynchronizableObjectBase, INotifyPropertyChanged, ILookupObject, ISupportIsInUse
    {
        /// <summary>
        /// Kept for the subclasses' IsInUse queries.
        /// </summary>
        protected readonly Repository _repository;

        /// <summary>
        /// -1 marks an entry not yet stored.
        /// </summary>
        private int _dbId = -1;
        private string _name = string.Empty;
        private bool _inactive;
        private bool _external;

        protected LookupData(Repository repository)
        {
            _repository = repository;
        }

        public override string ToString()
        {
            // Bound lists show the entry by this name, and TasksReport takes its client and
            // project group titles from it.
            return Name;
        }

        public abstract bool IsInUse();

        public virtual int DbId
        {
            get { return _dbId; }
            set { _dbId = value; }
        }

        [SavedProperty("Name")]
        [SyncName("Name")]
        public virtual string Name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged("Name"); }
        }

        [SyncName("Inactive")]
        public virtual bool Inactive
        {
            get { return _inactive; }
            set { _inactive = value; OnPropertyChanged("Inactive"); }
        }

        [SyncName("External")]
        public virtual bool External
        {
            get { return _external; }
            set { _external = value; OnPropertyChanged("External"); }
        }

        /// <summary>
        /// Only Name and Flags carry SavedProperty, so Inactive and External are stored through
        /// this one column while sync sees them separately. For example, inactive and external
        /// gives 1 | 2 = 3; loading 2 sets Inactive false and External true.
        /// </summary>
        [SavedProperty("Flags")]
        protected int Flags
        {
            get { return (_inactive ? 1 : 0) | (_external ? 2 : 0); }
            set
            {
                _inactive = (value & 1) != 0;
                _external = (value & 2) != 0;
                // The setter writes the fields directly and bypasses the property setters, so both
                // notifications are raised here.
                OnPropertyChanged("Inactive");
                OnPropertyChanged("External");
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual event PropertyChangedEventHandler PropertyChanged;
    }
}
