/*
 * Gives subclasses three virtual sync bookkeeping properties: a sync id, a last updater and a last
 * update transaction number. Each property is tagged with a SavedProperty attribute and a SyncName
 * attribute whose role matches it, and each one only stores and returns its own backing field.
 */
using LorriNo.Core.DataAccess;

namespace LorriNo.Core.Sync
{
    public class SynchronizableObjectBase
    {
        string _syncId;
        string _lastUpdater;
        /// <summary>
        /// Starts at 0 until it is assigned, while the two string fields start as null.
        /// </summary>
        long _lastUpdateTransaction;

        [SavedProperty("SyncId", SyncId = true), SyncName("SyncId", Role = SyncRole.SyncId)]
        public virtual string SyncId
        {
            get { return _syncId; }
            set { this._syncId = value; }
        }

        [SyncName("LastUpdater", Role = SyncRole.UpdaterInstance)]
        [SavedProperty("LastUpdater", LastUpdater = true)]
        public virtual string LastUpdater
        {
            get { return _lastUpdater; }
            set { this._lastUpdater = value; }
        }

        [SyncName("LastUpdateTransaction", Role = SyncRole.UpdaterVersion)]
        [SavedProperty("LastUpdateTransaction", LastUpdateTransaction = true)]
        public virtual long LastUpdateTransaction
        {
            get { return _lastUpdateTransaction; }
            set { this._lastUpdateTransaction = value; }
        }

    }
}
