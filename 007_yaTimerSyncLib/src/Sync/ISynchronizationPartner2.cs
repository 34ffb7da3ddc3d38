/*
 * A partner that SyncManager also tells about errors when synchronization fails.
 */
namespace yaTimerSyncLib.Sync
{
    public interface ISynchronizationPartner2 : ISynchronizationPartner
    {
        void RecordError(string error);
    }
}
