/*
 * Turns a set of conflicts into four change sets: updates and additions for each side.
 */
namespace yaTimerSyncLib.Sync
{
    public interface IConflictResolver
    {
        void ResolveConflict(ConflictSet allConflicts, string localSystemName, string remoteSystemName,
         out ChangeSet updateInLocal, out ChangeSet addToLocal, out ChangeSet updateInRemote, out ChangeSet addToRemote);
    }
}
