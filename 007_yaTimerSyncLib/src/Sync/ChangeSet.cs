using System;
using System.Collections.Generic;
using System.Text;

namespace yaTimerSyncLib.Sync
{
    /// <summary>
    /// Holds a set of ChangeSet.
    /// When the local instance requests for updates, it holds the updates in this class.
    /// </summary>
    [Serializable]
    public class ChangeSet
    {
        List<ChangeSetItem> _items = new List<ChangeSetItem>();

        /// <summary>
        /// Gets he items list.
        /// </summary>
        public IList<ChangeSetItem> Items { get { return _items; } }

        /// <summary>
        /// Merges to ChangeSets.
        /// </summary>
        /// <param name="first">First change set.</param>
        /// <param name="second">Second change set.</param>
        /// <returns>Merged ChangeSet.</returns>
        public static ChangeSet Merge(ChangeSet first, ChangeSet second)
        {
            // Items are shared by reference, not copied. The first set's items come first, and a
            // null argument throws NullReferenceException.
            var changeSet = new ChangeSet();
            changeSet._items.AddRange(first._items);
            changeSet._items.AddRange(second._items);

            return changeSet;
        }

        /// <summary>
        /// Splits the current ChangeSet into sets with maximum items per set.
        /// </summary>
        /// <param name="maxItemsInSet">Maximum items in each resulting change set.</param>
        /// <returns>Result change sets enumeration.</returns>
        public IEnumerable<ChangeSet> Split(int maxItemsInSet)
        {
            int counter = 0;
            ChangeSet change = new ChangeSet();
            foreach (var item in _items)
            {
                // The check comes before adding, so a full set is yielded only when another item
                // follows. This means 4 items with a maximum of 2 give exactly two sets. A maximum
                // of 0 yields an empty set first, and a negative one never matches.
                if (counter == maxItemsInSet)
                {
                    counter = 0;

                    yield return change;
                    change = new ChangeSet();
                }

                change._items.Add(item);
                counter++;
            }

            // Always yields at least one set, even an empty one when there are no items.
            yield return change;
        }

        /// <summary>
        /// The to string method override.
        /// </summary>
        /// <returns>String representation.</returns>
        public override string ToString()
        {
            StringBuilder stb = new StringBuilder();
            stb.AppendFormat("Count = {0}", _items.Count);
            stb.AppendLine();

            foreach (var item in _items)
            {
                stb.AppendLine(item.ToString());
            }

            return stb.ToString();
        }

        /// <summary>
        /// Creates a ChangeSet from a query result.
        /// </summary>
        /// <param name="queryResults">Query result.</param>
        /// <returns>Result ChangeSet.</returns>
        public static ChangeSet FromQueryResult(ItemQueryResult queryResults)
        {
            ChangeSet changeSet = new ChangeSet();

            // Live items go first and deleted ones after them.
            foreach (var item in queryResults.LiveItems)
            {
                ChangeSetItem newChangeSetItem = new ChangeSetItem(queryResults.ItemType, item.SyncId, item.UpdateInstance, item.UpdateVersion, item);
                changeSet.Items.Add(newChangeSetItem);
            }

            foreach (var item in queryResults.DeletedItems)
            {
                
                // A deleted item carries null data and its deleting instance and version.
                // SplitToUpdateAndDelete relies on the null data to sort it out.
                ChangeSetItem newChangeSetItem = new ChangeSetItem(queryResults.ItemType, item.SyncId, item.DeletingInstance, item.DeletingVersion, null);
                changeSet.Items.Add(newChangeSetItem);
            }
            
            return changeSet;
        }

        /// <summary>
        /// Splits the change set items into active update and deleted ones.
        /// </summary>
        /// <param name="update">Update change set.</param>
        /// <param name="delete">Delete change set.</param>
        public void SplitToUpdateAndDelete(out ChangeSet update, out ChangeSet delete)
        {
            update = new ChangeSet();
            delete = new ChangeSet();

            foreach (var item in _items)
            {
                // Null Data marks a deletion. The order is kept within each output.
                if (item.Data == null)
                    delete.Items.Add(item);
                else
                    update.Items.Add(item);
            }
        }
    }
}
