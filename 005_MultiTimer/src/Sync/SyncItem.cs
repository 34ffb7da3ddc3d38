/*
 * Pairs a sync item's type and display name with the plugin that handles it.
 */
using yaTimerSyncLib;

namespace MultiTimer.Sync
{
    public class SyncItem
    {
        public SyncItemType Type { get; set; }
        public string DisplayName { get; set; }
        public ISyncPlugin Plugin { get; set; }
    }
}
