/*
 * An item that can be synchronized: a sync id, the instance and version of its last update, and
 * value comparison helpers.
 */
using System.Collections.Generic;

namespace yaTimerSyncLib.Sync
{
    public interface ISynchronizableItem
    {
        string SyncId { get;}
        string UpdateInstance { get; set; }
        long UpdateVersion { get; set; }

        bool ValueEquels(ISynchronizableItem otherItem);
        IList<ConflictValue> GetDiffrence(ISynchronizableItem otherItem);
        object GetValue(string propertyName);
    }
}
