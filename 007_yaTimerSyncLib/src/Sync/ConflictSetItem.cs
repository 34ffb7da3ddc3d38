/*
 * Pairs the local and remote state of one item in conflict, including versions, data and whether
 * each side is in use; Reverse presents the same conflict from the other side.
 */
using System;
using LorriNo.Core.Sync;

namespace yaTimerSyncLib.Sync
{
    [Serializable]
    public class ConflictSetItem
    {
        public string ItemId;
        public string ItemType;
        public string LocalInstance;
        public long LocalVersion;
        public string RemoteInstance;
        public long RemoteVersion;
        public ISynchronizableItem LocalData;
        public ISynchronizableItem RemoteData;
        public bool LocalIsInUse;
        public bool RemoteIsInUse;

        /// <summary>
        /// Keeps the id and type and swaps every local field with its remote counterpart into a new
        /// object. The data references are shared, not copied, and reversing twice gives back the
        /// original field values.
        /// </summary>
        public ConflictSetItem Reverse()
        {
            ConflictSetItem ret = new ConflictSetItem();
            ret.ItemId = ItemId;
            ret.ItemType = ItemType;

            ret.LocalInstance = RemoteInstance;
            ret.LocalVersion = RemoteVersion;
            ret.LocalData = RemoteData;
            ret.LocalIsInUse = RemoteIsInUse;

            ret.RemoteInstance = LocalInstance;
            ret.RemoteVersion = LocalVersion;
            ret.RemoteData = LocalData;
            ret.RemoteIsInUse = LocalIsInUse;

            return ret;
        }
    }
}
