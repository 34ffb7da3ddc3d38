/*
 * Keeps a most-recent-first list of items, each with extra text, in a config store, using one key
 * pair per slot. Add reads the whole list, moves or inserts the item at the front, and writes
 * every slot back. The stored keys are therefore the only state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MultiTimer.ConfigProviders;

namespace MultiTimer.UIControllers
{
    public class RecentListManager
    {
        private readonly IConfigProvider _dataStore;
        private readonly string _listName;
        /// <summary>
        /// The number of slots read and written; entries beyond it are dropped on save.
        /// </summary>
        private readonly int _maxItemCount;

        public RecentListManager(IConfigProvider dataStore, string listName, int maxItemCount)
        {
            _dataStore = dataStore;
            _listName = listName;
            _maxItemCount = maxItemCount;
        }

        /// <summary>
        /// Items match by IdData only, so re-adding an item moves it to the front with the new
        /// extra text. E.g. with max 3 and [A,B,C], Add(D) saves [D,A,B] and drops C.
        /// </summary>
        public void Add(string item, string extra)
        {
            var recentItem = new RecentListItem(item, extra);
            var list = Load();
            list.Remove(recentItem);
            list.Insert(0, recentItem);
            Save(list);
        }

        public IList<RecentListItem> Load()
        {
            var result = new List<RecentListItem>();
            for (int i = 0; i < _maxItemCount; i++)
            {
                // Slot i uses the keys listName-i and listName-ei, e.g. files-0 and files-e0.
                // Empty slots are skipped, so gaps close up, and a missing extra becomes empty
                // text.
                var item = _dataStore.ReadValue(_listName + "-" + i.ToString((System.Globalization.CultureInfo.InvariantCulture)), true);
                var extra = _dataStore.ReadValue(_listName + "-e" + i.ToString((System.Globalization.CultureInfo.InvariantCulture)), true);
                if (!String.IsNullOrEmpty(item))
                    result.Add(new RecentListItem(item, extra??""));
            }
            return result;
        }

        private void Save(IList<RecentListItem> list)
        {
            int index = 0;
            // Fills slots from the list until either the slots or the list run out.
            for (; index < _maxItemCount && index < list.Count; index++)
            {
                _dataStore.WriteValue(_listName + "-" + index.ToString((System.Globalization.CultureInfo.InvariantCulture)), list[index].IdData,
                                      ConfigurationLocation.AlwaysCurrentUser, true);
                _dataStore.WriteValue(_listName + "-e" + index.ToString((System.Globalization.CultureInfo.InvariantCulture)), list[index].NonIdData,
                                      ConfigurationLocation.AlwaysCurrentUser, true);
            }
            // Blanks the remaining slots so a shorter list leaves no stale entries for Load to
            // return.
            for (; index < _maxItemCount; index++)
            {
                _dataStore.WriteValue(_listName + "-" + index.ToString((System.Globalization.CultureInfo.InvariantCulture)), "",
                                      ConfigurationLocation.AlwaysCurrentUser, true);
                _dataStore.WriteValue(_listName + "-e" + index.ToString((System.Globalization.CultureInfo.InvariantCulture)), "",
                                      ConfigurationLocation.AlwaysCurrentUser, true);
            }
        }

        public class RecentListItem
        {
            private readonly string _idData;
            private readonly string _nonIdData;

            public RecentListItem(string idData, string nonIdData)
            {
                _idData = idData;
                _nonIdData = nonIdData;
            }

            public string IdData
            {
                get { return _idData; }
            }

            public string NonIdData
            {
                get { return _nonIdData; }
            }

            /// <summary>
            /// Equality ignores NonIdData, which lets Add's Remove find an older copy that has
            /// different extra text.
            /// </summary>
            public override bool Equals(object obj)
            {
                var recentListItem = obj as RecentListItem;
                return recentListItem != null && IdData == recentListItem.IdData;
            }

            public override int GetHashCode()
            {
                return IdData.GetHashCode();
            }
        }
    }
}
