using System;
using System.Collections.Generic;
using System.Text;

namespace yaTimerSyncLib.Sync
{
    /// <summary>
    /// Holds a list of conflicted items.
    /// </summary>
    [Serializable]
    public class ConflictSet
    {
        List<ConflictSetItem> _items = new List<ConflictSetItem>();

        /// <summary>
        /// Gets the list of conflicted items.
        /// </summary>
        public IList<ConflictSetItem> Items { get { return _items; } }

        /// <summary>
        /// Merges to ConflictSets.
        /// </summary>
        /// <param name="first">First ConflictSet.</param>
        /// <param name="second">Second ConflictSet.</param>
        /// <returns>Merged ConflictSet.</returns>
        public static ConflictSet Merge(ConflictSet first, ConflictSet second)
        {
            // Shares the items by reference with both inputs. A null argument throws
            // NullReferenceException.
            var sc = new ConflictSet();
            sc._items.AddRange(first.Items);
            sc._items.AddRange(second.Items);
            return sc;
        }

        /// <summary>
        /// Overrides the to string method.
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
        /// Removes conflicted items with the same valus in the local and remote copies.
        /// </summary>
        /// <returns>Filtered ConflictSet.</returns>
        public ConflictSet RemoveSameValue()
        {
            // Returns a new set and leaves this one unchanged.
            var result = new ConflictSet();
            foreach (var conflictSetItem in _items)
            {
                // A conflict is kept when either copy is null. The order of the checks means
                // ValueEquels is never called on a null LocalData.
                if (conflictSetItem.LocalData == null || conflictSetItem.RemoteData == null || conflictSetItem.LocalData.ValueEquels(conflictSetItem.RemoteData) == false)
                    result.Items.Add(conflictSetItem);
            }

            return result;
        }
    }
}
