/*
 * One property whose values differ between two items, holding raw and display values; GetDiffrence
 * fills First from the item it is called on.
 */
using System;
using LorriNo.Core.Sync;

namespace yaTimerSyncLib.Sync
{
    [Serializable]
    public class ConflictValue
    {
        public string PropertyName { get; set; }
        public object FirstValue { get; set; }
        public object SecondValue { get; set; }
        public object FirstDisplayValue { get; set; }
        public object SecondDisplayValue { get; set; }
    }
}
