/*
 * Runs one full two-way synchronization between a local and a remote partner in a fixed order.
 * Both begin and report supported types and knowledge, then each produces the changes the other
 * lacks and applies the other's changes, reporting conflicts. The conflicts are merged and passed
 * to the resolver, the resolutions are applied, and both sides prepare and commit. A read-only
 * remote is still asked for its changes but never processes changes or conflicts, prepares or
 * commits. Any exception is recorded on partners that support it, both sides are rolled back, and
 * the exception is rethrown.
 */
using System;
using System.Collections.Generic;

namespace yaTimerSyncLib.Sync
{
    public class SyncManager
    {
        /// <summary>
        /// Knowledge is read from both sides before any changes are exchanged. Each side's snapshot
        /// is what the other side gets in GetChanges, ProcessChanges and PrepareForCommit.
        /// Synchronize does not call Close or KeepAlive.
        /// </summary>
        public void Synchronize(ISynchronizationPartner local, ISynchronizationPartner remote, IConflictResolver conflictResolver)
        {
            try
            {
                //let the the partner object prepare a sync
                local.BeginSync();
                remote.BeginSync();

                //get item types and knowlage from local and remote
                string[] localSupportedTypes = local.SupportedTypes;
                string[] remoteSupportedTypes = remote.SupportedTypes;
                KnownUpdates localKnownUpdates = local.GetKnownUpdates();
                KnownUpdates remoteKnownUpdates = remote.GetKnownUpdates();

                Log("Local Knowlage", localKnownUpdates);
                Log("Remote Knowlage", remoteKnownUpdates);

                //get the changes
                ChangeSet changesForRemote = remote.IsReadOnly ? null : local.GetChanges(remoteSupportedTypes, remoteKnownUpdates);
                ChangeSet changesForLocal = remote.GetChanges(localSupportedTypes, localKnownUpdates);

                Log("Local Changes", changesForRemote);
                Log("Remote Changes", changesForLocal);
                //process changes and check for conflicts
                ConflictSet remoteConflicts = remote.IsReadOnly ? null : remote.ProcessChanges(localKnownUpdates, changesForRemote);
                ConflictSet localConflicts = local.ProcessChanges(remoteKnownUpdates, changesForLocal);

                Log("Local Conflicts", localConflicts);
                Log("Remote Conflicts", remoteConflicts);

                // With a read-only remote only local conflicts exist; otherwise both lists are
                // merged. RemoveSameValue is applied to the result before the count is checked.
                ConflictSet allConflicts = (remote.IsReadOnly ? localConflicts : MergeConflicts(localConflicts, remoteConflicts)).RemoveSameValue();

                // The resolver is called only when at least one conflict remains; otherwise both
                // sides go straight to commit.
                if (allConflicts.Items.Count > 0)
                {
                    ChangeSet localConflictsUpdated;
                    ChangeSet remoteConflictsUpdated;
                    ChangeSet localConflictAdded;
                    ChangeSet remoteConflictsAdded;

                    conflictResolver.ResolveConflict(allConflicts, local.Name, remote.Name,
                        out localConflictsUpdated, out localConflictAdded, out remoteConflictsUpdated, out remoteConflictsAdded);

                    Log("Local Conflicts Changes", localConflictsUpdated);
                    Log("Remote Conflicts Changes", remoteConflictsUpdated);


                    local.ProcessConflicts(localConflictsUpdated, localConflictAdded);
                    if (!remote.IsReadOnly)
                    {
                        remote.ProcessConflicts(remoteConflictsUpdated, remoteConflictsAdded);
                    }
                }

              

                // Local prepares and commits before remote, so if the remote commit throws, the
                // catch still calls Rollback on the already committed local partner.
                local.PrepareForCommit(remoteKnownUpdates);
                if (!remote.IsReadOnly)
                {
                    remote.PrepareForCommit(localKnownUpdates);
                }
                local.Commit();
                if (!remote.IsReadOnly)
                {
                    remote.Commit();
                }
            }

            catch (Exception ex)
            {
                // Only partners that also implement ISynchronizationPartner2 get the error text,
                // which is the full exception string with its stack trace.
                ISynchronizationPartner2 iLocal = local as ISynchronizationPartner2;
                ISynchronizationPartner2 iRemote = remote as ISynchronizationPartner2;
                if (iLocal != null)
                {
                    iLocal.RecordError(ex.ToString());
                }
                if (iRemote != null)
                {
                    iRemote.RecordError(ex.ToString());
                }
                // Each Rollback is wrapped on its own, so a failure in one cannot stop the other
                // or replace the original exception; a read-only remote is rolled back too.
                try
                {
                    local.Rollback();
                }
                catch
                {
                }

                try
                {
                    remote.Rollback();
                }
                catch
                {
                }
                // A bare throw keeps the original exception and stack for the caller.
                throw;
            }
        }

        /// <summary>
        /// Local conflicts are kept as they are. Remote conflicts whose ItemId already appears
        /// locally are dropped, and the rest pass through Reverse before being added. Example:
        /// local {X, Y} and remote {Y, Z} give X, Y (local) and Z reversed. Two remote conflicts
        /// with the same ItemId make Dictionary.Add throw.
        /// </summary>
        private ConflictSet MergeConflicts(ConflictSet localConflicts, ConflictSet remoteConflicts)
        {
            ConflictSet ret = new ConflictSet();
            Dictionary<string, ConflictSetItem> remoteConflictByItemId = new Dictionary<string, ConflictSetItem>();
            foreach (ConflictSetItem item in remoteConflicts.Items)
            {
                remoteConflictByItemId.Add(item.ItemId, item);
            }
            foreach (ConflictSetItem item in localConflicts.Items)
            {
                ret.Items.Add(item);
                remoteConflictByItemId.Remove(item.ItemId);
            }
            foreach (ConflictSetItem item in remoteConflictByItemId.Values)
            {
                ret.Items.Add(item.Reverse());
            }
            return ret;
        }

        private void Log(string name, object content)
        {
        }
    }
}
