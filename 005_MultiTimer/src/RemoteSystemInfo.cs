/*
 * Stores one saved record per remote system, keyed by its SystemId, with its type, display name,
 * an integer flag set and the last synchronized transaction number as a long.
 */
using LorriNo.Core.DataAccess;

namespace MultiTimer
{
    /// <summary>
    /// AutomaticPrimaryKey is off, and SystemId is the property marked as the primary key, so
    /// records are keyed by its value.
    /// </summary>
    [SavedClass("RemoteSystemInfo", AutomaticPrimaryKey = false)]
    public class RemoteSystemInfo
    {

        /// <summary>
        /// Protected, so code outside this class and its subclasses cannot create instances with
        /// new.
        /// </summary>
        protected RemoteSystemInfo()
        {
        }


        private string _systemId;
        private string _systemType;
        private long _lastUpdatedTransaction;
        private string _systemName;
        private int _flags;

        [SavedProperty("SystemId", PrimaryKey = true)]
        public virtual string SystemId
        {
            get { return _systemId; }
            set { _systemId = value; }
        }

        [SavedProperty("SystemType")]
        public virtual string SystemType
        {
            get { return _systemType; }
            set { _systemType = value; }
        }

        [SavedProperty("SystemName")]
        public virtual string SystemName
        {
            get { return _systemName; }
            set { _systemName = value; }
        }

        /// <summary>
        /// The saved name is "LastSyncTransaction", while the backing field is
        /// _lastUpdatedTransaction; both refer to the same value.
        /// </summary>
        [SavedProperty("LastSyncTransaction")]
        public virtual long LastSyncTransaction
        {
            get { return _lastUpdatedTransaction; }
            set { _lastUpdatedTransaction = value; }
        }

        [SavedProperty("Flags")]
        public virtual int Flags
        {
            get { return _flags; }
            set { _flags = value; }
        }

    }
}
