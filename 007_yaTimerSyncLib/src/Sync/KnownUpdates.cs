using System;
using System.Collections.Generic;
using System.Text;

namespace yaTimerSyncLib.Sync
{
    /// <summary>
    /// KnowlagedUpdates list class.
    /// </summary>
    [Serializable]
    public class KnownUpdates : IEnumerable<KnowlageItem>
    {
        List<KnowlageItem> _items = new List<KnowlageItem>();

        /// <summary>
        /// Gets the KnowlageItems list.
        /// </summary>
        public IList<KnowlageItem> Items { get { return _items; } }

        /// <summary>
        /// Clones this KnowlageItem list.
        /// </summary>
        /// <returns>Cloned instance.</returns>
        public KnownUpdates Clone()
        {
            // Only SystemInstanceId and Version are copied, into new KnowlageItem objects.
            // Changing a cloned item leaves the original untouched.
            KnownUpdates cloned = new KnownUpdates();

            foreach (var knowlageItem in _items)
            {
                KnowlageItem clonedItem = new KnowlageItem();
                clonedItem.SystemInstanceId = knowlageItem.SystemInstanceId;
                clonedItem.Version = knowlageItem.Version;

                cloned.Items.Add(clonedItem);
            }

            return cloned;
        }

        /// <summary>
        /// The to string overriden method.
        /// </summary>
        /// <returns>String representation.</returns>
        public override string ToString()
        {
            StringBuilder stb = new StringBuilder();
            stb.AppendFormat("Count = {0}", _items.Count);
            stb.AppendLine();

            foreach (var knowlage in _items)
            {
                stb.AppendLine(knowlage.ToString());
            }

            return stb.ToString();
        }

        /// <summary>
        /// Indexes the KnowlageItem.SystemInstanceId with the Version.
        /// </summary>
        /// <returns>SystemInstanceId,Version as dictionary entry.</returns>
        public Dictionary<string, long> IndexKnowlage()
        {
            var knownlageDict = new Dictionary<string, long>();
            foreach (var knowlage in _items)
            {
                // Add throws ArgumentException when a SystemInstanceId is repeated and
                // ArgumentNullException when it is null. Items must therefore hold at most one
                // entry per instance.
                knownlageDict.Add(knowlage.SystemInstanceId, knowlage.Version);
            }

            return knownlageDict;
        }

        #region IEnumerable<KnowlageItem> Members

        /// <summary>
        /// Gets the KnowlageItem enumerator.
        /// </summary>
        /// <returns>KnowlageItem enumerator.</returns>
        IEnumerator<KnowlageItem> IEnumerable<KnowlageItem>.GetEnumerator()
        {
            // Iterates the live list directly, so changing Items during a foreach throws
            // InvalidOperationException.
            return _items.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns>Enumerator.</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        #endregion
    }
}
