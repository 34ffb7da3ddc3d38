/*
 * One side of a synchronization, whose methods SyncManager calls in order from BeginSync through
 * knowledge and change exchange and conflict processing to PrepareForCommit and Commit, or
 * Rollback after a failure.
 */
namespace yaTimerSyncLib.Sync
{
    public interface ISynchronizationPartner
    {
        bool IsReadOnly { get;}
        string Name { get;}
        void BeginSync();
        KnownUpdates GetKnownUpdates();
        string[] SupportedTypes { get;}
        ChangeSet GetChanges(string[] otherSideSupportedTypes, KnownUpdates knowlage);
        ConflictSet ProcessChanges(KnownUpdates remoteKnowlage, ChangeSet changes);
        void ProcessConflicts(ChangeSet toUpdate, ChangeSet toAdd);
        void PrepareForCommit(KnownUpdates remoteKnowlage);
        void Commit();
        void Rollback();
        void Close();
        void KeepAlive();
    }
}
