/*
 * Result of querying one item type, split into live items and deleted items. The constructor
 * requires the type name, and a sync id and instance on every entry, before it stores anything.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LorriNo.Core.Sync;

namespace yaTimerSyncLib.Sync
{
    public class ItemQueryResult
    {
        public readonly string ItemType;
        public readonly ReadOnlyCollection<ISynchronizableItem> LiveItems;
        public readonly ReadOnlyCollection<DeletedItem> DeletedItems;

        public ItemQueryResult(string itemType, IList<ISynchronizableItem> liveItems, IList<DeletedItem> deletedItems)
        {
            if (String.IsNullOrEmpty(itemType))
            {
                throw new ArgumentNullException("itemType");
            }

            // One item without a sync id or updater instance rejects the whole result.
            foreach (ISynchronizableItem si in liveItems)
            {
                if (String.IsNullOrEmpty(si.SyncId) || String.IsNullOrEmpty(si.UpdateInstance))
                {
                    throw new Exception("Item with no sync info");
                }
            }

            foreach (DeletedItem de in deletedItems)
            {
                if (String.IsNullOrEmpty(de.SyncId) || String.IsNullOrEmpty(de.DeletingInstance))
                {
                    throw new Exception("Deleted item with no sync info");
                }
            }

            ItemType = itemType;
            // ReadOnlyCollection wraps the caller's list rather than copying it, so later changes
            // to those lists show through.
            LiveItems = new ReadOnlyCollection<ISynchronizableItem>(liveItems);
            DeletedItems= new ReadOnlyCollection<DeletedItem>(deletedItems);
        }
    }
}
