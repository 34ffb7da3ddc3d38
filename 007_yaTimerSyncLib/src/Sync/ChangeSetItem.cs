/*
 * Immutable record of one change to a synchronized item: its type name, id, the updating instance
 * and version, and the item data. Null data marks a deletion, as ToString shows.
 */
using System;
using LorriNo.Core.Sync;

namespace yaTimerSyncLib.Sync
{
    [Serializable]
    public class ChangeSetItem
    {
        private readonly string _itemType;
        private readonly string _itemId;
        private readonly string _updateInstance;
        private readonly long _updateVersion;
        private readonly ISynchronizableItem _data;

        public ChangeSetItem(string itemType, string itemId, string updateInstance, long updateVersion, ISynchronizableItem data)
        {
            // Type, id and instance must be non-empty. Data may be null for a deletion, and the
            // version is not checked.
            if (string.IsNullOrEmpty(itemType)) throw new ArgumentNullException("itemType");
            if (string.IsNullOrEmpty(itemId)) throw new ArgumentNullException("itemId");
            if (string.IsNullOrEmpty(updateInstance)) throw new ArgumentNullException("updateInstance");

            _itemType = itemType;
            _itemId = itemId;
            _updateInstance = updateInstance;
            _updateVersion = updateVersion;
            _data = data;
        }

        public string DataItemType
        {
            get { return _itemType; }
        }

        public string ItemId
        {
            get { return _itemId; }
        }

        public string UpdateInstance
        {
            get { return _updateInstance; }
        }

        public long UpdateVersion
        {
            get { return _updateVersion; }
        }

        public ISynchronizableItem Data
        {
            get { return _data; }
        }

        /// <summary>
        /// For example: "type=Task, id=abc, updater=A, version=7, deleted" when data is null.
        /// </summary>
        public override string ToString()
        {
            return "type=" + DataItemType + ", id=" + _itemId + ", updater=" + _updateInstance + ", version=" + _updateVersion +
                   (_data == null ? ", deleted" : ", data=" + _data);

        }
    }
}
