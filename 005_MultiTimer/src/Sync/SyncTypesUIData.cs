/*
 * Display rules for each sync item type, keyed by ConflictSetItem.ItemType: a converter that
 * builds a readable name, and a filter that chooses which differing properties are shown. Task
 * hides bookkeeping properties such as totals and timing events. The other types keep the default
 * filter, which passes everything through. Looking up a type that is not in the table throws
 * KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using yaTimerSyncLib.Sync;

namespace MultiTimer.Sync
{
    internal class SyncTypesUIData
    {
        private Dictionary<string, TypeInfo> _info;

        private class TypeInfo
        {
            public Converter<ConflictSetItem, string> GetItemName;
            /// <summary>
            /// The default returns the diff unchanged; only the Task entry replaces it.
            /// </summary>
            public Converter<IEnumerable<ConflictValue>, IEnumerable<ConflictValue>> DiffFilter = (IEnumerable<ConflictValue> src) => src;

            public delegate bool IsInUseHandler(string syncId, Repository repository);
        }

        public SyncTypesUIData()
        {
            // Used as a set, so only the keys matter and every value is null. A Task diff on Name
            // and TotalTime is shown with Name only.
            var taskFilterOut = new Dictionary<string, object>()
            {
                {"Order", null},
                {"TotalTime", null},
                {"SinceReset", null},
                {"TimingEvents", null},
                {"TodaySinceReset", null},
            };

            _info = new Dictionary<string, TypeInfo>(){
                {
                "Task", new TypeInfo()
                {
                    GetItemName = (ConflictSetItem item) => "Task: " + (string)(item.LocalData ?? item.RemoteData).GetValue("Name"),
                    DiffFilter = (src) => SyncExtentions.Filter<ConflictValue>(src, x => { return !taskFilterOut.ContainsKey(x.PropertyName); })
                }
                },

                {
                "TimingEvent", new TypeInfo()
                {
                    GetItemName = (ConflictSetItem item) => "Timing Event Starting At " + (item.LocalData ?? item.RemoteData).GetValue("StartTime").ToString()
                }
                },

                {
                "Project", new TypeInfo()
                {
                    GetItemName = (ConflictSetItem item) => (string)(item.LocalData ?? item.RemoteData).GetValue("Name")
                }
                },

                {
                "Client", new TypeInfo()
                {
                    GetItemName = (ConflictSetItem item) => (string)(item.LocalData ?? item.RemoteData).GetValue("Name")
                }
                },

                {
                "TaskTemplate", new TypeInfo()
                {
                    GetItemName = (ConflictSetItem item) => (string)(item.LocalData ?? item.RemoteData).GetValue("Name")
                }
                },
            };
        }

        public string GetItemName(ConflictSetItem item)
        {
            return _info[item.ItemType].GetItemName(item);
        }

        public IEnumerable<ConflictValue> FilterDiff(string type, IEnumerable<ConflictValue> src)
        {
            return _info[type].DiffFilter(src);
        }

    }
}
