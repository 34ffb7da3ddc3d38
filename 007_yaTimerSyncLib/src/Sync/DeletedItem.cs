/*
 * Record of a deleted item: its sync id and the instance and version that deleted it; the
 * constructor does no validation.
 */
namespace yaTimerSyncLib.Sync
{
    public class DeletedItem
    {
        public readonly string SyncId;
        public readonly string DeletingInstance;
        public readonly long DeletingVersion;

        public DeletedItem(string syncId, string deletingInstance, long deletingVersion)
        {
            SyncId = syncId;
            DeletingInstance = deletingInstance;
            DeletingVersion = deletingVersion;
        }
    }
}
