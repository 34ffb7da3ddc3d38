/*
 * Static helpers that compare what the other side knows and sends against local state.
 * ReconcileKnowlage compares two knowledge lists, each a set of instance id and version pairs, and
 * sorts the remote entries into ones to add or raise locally. ReconcileLocalData splits incoming
 * changes by item type and looks the affected ids up in the local system through
 * IQueryableSyncPartner. It then sorts each change into an update, an addition, a conflict or
 * nothing, using both sides' knowledge. The private helpers do the grouping, indexing and querying
 * it relies on.
 */
using System;
using System.Collections.Generic;

namespace yaTimerSyncLib.Sync
{
    public class SyncHelper
    {
        /// <summary>
        /// Entries for instanceId itself are skipped. A remote entry goes to toAdd when local has
        /// no entry for that instance, and to toUpdate only when the local version is lower; an
        /// equal or higher local version is left alone. Example: local {A:5} and remote {A:7, B:3,
        /// me:9} with instanceId me give toUpdate [A:7] and toAdd [B:3].
        /// </summary>
        public static void ReconcileKnowlage(string instanceId, KnownUpdates localKnowlage, KnownUpdates remoteKnowlage, out IList<KnowlageItem> toUpdate, out IList<KnowlageItem> toAdd)
        {
            toUpdate = new List<KnowlageItem>();
            toAdd = new List<KnowlageItem>();

            Dictionary<string, long> local = localKnowlage.IndexKnowlage();
            long localVersion;
            
            foreach (KnowlageItem remote in remoteKnowlage.Items)
            {
                if (remote.SystemInstanceId != instanceId)
                {
                    if (local.TryGetValue(remote.SystemInstanceId, out localVersion))
                    {
                        if (localVersion < remote.Version)
                        {
                            toUpdate.Add(remote);
                        }
                    }
                    else
                    {
                        toAdd.Add(remote);
                    }
                }
            }
        }

        /// <summary>
        /// A remote change is taken when its local copy was last written by the same instance at a
        /// lower version. It is also taken when it comes from another instance that local has not
        /// seen at that version, while the remote side already knows the local copy's version. A
        /// change from an instance local has never heard of, or one whose sender has not seen the
        /// local copy, becomes a conflict.
        /// </summary>
        public static void ReconcileLocalData(
            IQueryableSyncPartner localSystem,
            ChangeSet remoteChanges,
            KnownUpdates localKnowlage,
            KnownUpdates remoteKnowlage,
            out ChangeSet toUpdate,
            out ChangeSet toAdd,
            out ConflictSet conflicts)
        {
           
            toUpdate = new ChangeSet();
            toAdd = new ChangeSet();
            conflicts = new ConflictSet();
            Dictionary<string, long> knownLocal = localKnowlage.IndexKnowlage();
            Dictionary<string, long> knownRemote = remoteKnowlage.IndexKnowlage();

            // Grouped by type because the local query is issued per type, with all ids of one
            // group in a single query.
            Dictionary<string, ChangeSet> splitRemoteChanges = SplitChangeSetByType(remoteChanges);

            foreach (KeyValuePair<string, ChangeSet> typeChange in splitRemoteChanges)
            {
                Dictionary<string, ChangeSetItem> changeSetByItemId = IndexChangeSetById(typeChange.Value);
                ChangeSet query = QueryBySyncId(localSystem, typeChange.Key,typeChange.Value);
                foreach (ChangeSetItem localItem in query.Items)
                {
                    ChangeSetItem remoteItem;
                    if (changeSetByItemId.TryGetValue(localItem.ItemId, out remoteItem))
                    {
                        // A local copy with no data that receives remote data is treated as an
                        // addition, not compared by version.
                        if (localItem.Data == null && remoteItem.Data != null)
                        {
                            toAdd.Items.Add(remoteItem);
                        }
                        else
                        {
                            // Both copies were last written by the same instance, so their
                            // versions compare directly; only a strictly higher remote version
                            // wins, and an equal or lower one is ignored.
                            if (remoteItem.UpdateInstance == localItem.UpdateInstance)
                            {
                                if(remoteItem.UpdateVersion > localItem.UpdateVersion)
                                {
                                    //this is an experimentral value that may cause problems
                                    //if after CreateNewObject we increment version by syncCommit
                                    // we may fing our self with remote version slightly smaller then local
                                    // and we will miss that update
                                    toUpdate.Items.Add(remoteItem);
                                }
                            }
                            else
                            {
                                long localKnown;
                                if (knownLocal.TryGetValue(remoteItem.UpdateInstance, out localKnown))
                                {
                                    // A remote version at or below what local already knows for
                                    // that instance was seen before and is skipped. Example:
                                    // localKnown 4 and remote version 6 mean a new change, so the
                                    // check goes on.
                                    if (localKnown < remoteItem.UpdateVersion)
                                    {
                                        long remoteKnown;
                                        if (knownRemote.TryGetValue(localItem.UpdateInstance, out remoteKnown))
                                        {
                                            // The remote side had already seen the local copy's
                                            // version, so the remote change came after it and
                                            // replaces it. Example: local copy at B:3 with remote
                                            // knowing B:5 gives an update; remote knowing B:2
                                            // gives a conflict.
                                            if (remoteKnown >= localItem.UpdateVersion)
                                            {
                                                toUpdate.Items.Add(remoteItem);
                                            }
                                            else
                                            {
                                                conflicts.Items.Add(CreateConflict(localItem,remoteItem));
                                            }
                                        }
                                        else
                                        {
                                            conflicts.Items.Add(CreateConflict(localItem, remoteItem));
                                        }
                                    }
                                }
                                else
                                {
                                    // Local has never heard of the instance that wrote the remote
                                    // copy, so the two changes cannot be ordered.
                                    conflicts.Items.Add(CreateConflict(localItem, remoteItem));
                                }
                            }
                        }
                    }
                    // we remove all queried item to getch newly creted items for add query
                    //I think it is safe because we already query all items that where there
                    changeSetByItemId.Remove(remoteItem.ItemId); 
                }
                // Remote changes whose ids the query did not return are new locally: those with
                // data are added, and those with null Data are dropped.
                foreach (ChangeSetItem remoteItem in changeSetByItemId.Values)
                {
                    if (remoteItem.Data != null)
                    {
                        toAdd.Items.Add(remoteItem);
                    }
                }
            }
                    
            
        }

        /// <summary>
        /// Id and type come from the local copy; the Local fields take the local instance, version
        /// and data, and the Remote fields take the remote ones.
        /// </summary>
        private static ConflictSetItem CreateConflict(ChangeSetItem local, ChangeSetItem remote)
        {
            ConflictSetItem conflictSetItem = new ConflictSetItem();
            conflictSetItem.ItemId = local.ItemId;
            conflictSetItem.ItemType = local.DataItemType;
            conflictSetItem.LocalInstance = local.UpdateInstance;
            conflictSetItem.LocalVersion = local.UpdateVersion;
            conflictSetItem.LocalData = local.Data;
            conflictSetItem.RemoteInstance = remote.UpdateInstance;
            conflictSetItem.RemoteVersion = remote.UpdateVersion;
            conflictSetItem.RemoteData = remote.Data;
            return conflictSetItem;
        }

        /// <summary>
        /// Keeps the order of items within each type; an empty change set gives an empty
        /// dictionary.
        /// </summary>
        private static Dictionary<string, ChangeSet> SplitChangeSetByType(ChangeSet allChanges)
        {
            Dictionary<string, ChangeSet> ret = new Dictionary<string, ChangeSet>();
            ChangeSet newSet;
            foreach (ChangeSetItem item in allChanges.Items)
            {
                if (!ret.TryGetValue(item.DataItemType, out newSet))
                {
                    newSet = new ChangeSet();
                    ret.Add(item.DataItemType, newSet);
                }
                newSet.Items.Add(item);
            }
            return ret;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if two changes share an ItemId, so each id must
        /// appear only once per type.
        /// </summary>
        private static Dictionary<string, ChangeSetItem> IndexChangeSetById(ChangeSet changes)
        {
            Dictionary<string, ChangeSetItem> ret = new Dictionary<string, ChangeSetItem>();
            foreach (ChangeSetItem item in changes.Items)
            {
                ret.Add(item.ItemId, item);
            }
            return ret;
        }

        private static ChangeSet QueryBySyncId(IQueryableSyncPartner localSystem, string type, ChangeSet syncIds)
        {
            return ChangeSet.FromQueryResult(QueryBySyncId(localSystem, type, ChangeSetToSyncIds(syncIds)));
        }

        /// <summary>
        /// Ids are copied in the change set's order; an empty set gives an empty array.
        /// </summary>
        private static string[] ChangeSetToSyncIds(ChangeSet changes)
        {
            string[] ret = new string[changes.Items.Count];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = changes.Items[i].ItemId;
            }
            return ret;
        }

        private static ItemQueryResult QueryBySyncId(IQueryableSyncPartner localSystem, string type, string[] syncIds)
        {
            return localSystem.QueryBySyncId(type, syncIds);
        }
    }
}
