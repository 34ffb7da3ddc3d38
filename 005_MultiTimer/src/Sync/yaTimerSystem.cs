using System;
using System.Collections.Generic;
using yaTimerSyncLib.Sync;
using yaTimerSyncLib;
using LorriNo.Core.DataAccess;
using LorriNo.Core.IoC;

namespace MultiTimer.Sync
{
    /// <summary>
    /// This class defines the behavior of the local data store in synchronization
    /// </summary>
    public class yaTimerSystem : IQueryableSyncPartner
    {
        /// <summary>
        /// Every object added or updated during this sync; SetKeys and the task refresh walk this
        /// list before commit.
        /// </summary>
        private List<object> _allUpdated = new List<object>();
        private List<object> _allDeleted = new List<object>();
        /// <summary>
        /// Keyed by the local object; UpdateItems and AddItems both add here, so an object updated
        /// twice in one sync throws on the duplicate key.
        /// </summary>
        private Dictionary<object, DataObject> _responsibleDataObject = new Dictionary<object, DataObject>();
        private DbTransaction _transaction;
        /// <summary>
        /// Maps a sync id to the local object touched in this sync, so foreign keys can resolve to
        /// objects not yet findable through the repository.
        /// </summary>
        private Dictionary<string, object> _syncIdToLocalKey = new Dictionary<string, object>();
        private KnownUpdates _localKnowlage;
        private Repository _repository;
        private static Dictionary<string, Type> _itemTypes;
        private static DataObjectDefs _defs;
        /// <summary>
        /// The type names here must match both GetSupportedTypes and the names registered with
        /// _defs, or lookups by item type fail.
        /// </summary>
        static yaTimerSystem()
        {
            _itemTypes = new Dictionary<string, Type>();
            _itemTypes.Add("Task", typeof(TimerData));
            _itemTypes.Add("TimingEvent", typeof(TimerActivation));
            _itemTypes.Add("Client", typeof(ClientData));
            _itemTypes.Add("Project", typeof(ProjectData));
            _itemTypes.Add("TaskTemplate", typeof(TaskTemplate));
            _defs = new DataObjectDefs();
            _defs.RegisterDecoratedType(typeof(TimerData), "Task");
            _defs.RegisterDecoratedType(typeof(TimerActivation), "TimingEvent");
            _defs.RegisterDecoratedType(typeof(ClientData), "Client");
            _defs.RegisterDecoratedType(typeof(ProjectData), "Project");
            _defs.RegisterDecoratedType(typeof(TaskTemplate), "TaskTemplate");
        }
        private Container _container;
        private yaTimerPortable _owner;

        /// <summary>
        /// Creates the object
        /// </summary>
        /// <param name="owner">The yaTimaerPortable associated with the connection</param>
        /// <param name="repository">The repository containing the data to synchonrize</param>
        /// <param name="container">The IoC container to use when instantiating other objects</param>
        protected yaTimerSystem(yaTimerPortable owner, Repository repository, Container container)
        {
            _owner = owner;
            _repository = repository;
            _container = container;
            Name = "yaTimer (locally installed copy)";
        }

        /// <summary>
        /// Determines if the store is read only
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Gets or sets the local database instance name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// If this value is not null, when the side is treated as the "center" of synchronization, any object created will be assigned a source id of the value specified here.
        /// </summary>
        public int? CentralSourceId { get; set; }


        public string[] SupportedTypes
        {
            get { return GetSupportedTypes(); }
        }

        /// <summary>
        /// Gets the types of data which are synchrnoized by this store
        /// </summary>
        /// <returns>The supported types</returns>
        public static string[] GetSupportedTypes()
        {
            return new string[] { "Task", "TimingEvent", "Client", "Project", "TaskTemplate" };
        }

        /// <summary>
        /// Starts a synchronization by opening a transaction and and recording the instance ids of the local and known instances for this store
        /// </summary>
        public void BeginSync()
        {
            // The transaction must exist before any change is written; Commit and Rollback both
            // act on it.
            _transaction = _repository.BeginSyncTransaction();
            _localKnowlage = new KnownUpdates();
            // Knowledge holds the last synced version of every known remote system plus this
            // database's own latest transaction.
            SyncUtils.TranslateAndAdd<RemoteSystemInfo, KnowlageItem>(_localKnowlage.Items, _repository.GetAllRemoteSystems(),
                delegate(RemoteSystemInfo x)
                {
                    return new KnowlageItem { SystemInstanceId = x.SystemId, Version = x.LastSyncTransaction };
                });
            _localKnowlage.Items.Add(new KnowlageItem { SystemInstanceId = _repository.DbId, Version = _repository.LastTransaction });
        }


        /// <summary>
        /// Gets the synchronization instance ids of this store and all known stores
        /// </summary>
        /// <returns>The instance ids and known instance ids</returns>
        public KnownUpdates GetKnownUpdates()
        {
            return _localKnowlage;
        }

        /// <summary>
        /// Gets the changes which this store has made
        /// </summary>
        /// <param name="itemTypes">The types of data to retrieve</param>
        /// <param name="remoteKnowlage">The remote known versions for each system</param>
        /// <returns>A set of changes which this store has made to data which needs to be synchonized</returns>
        public ChangeSet GetChanges(string[] itemTypes, KnownUpdates remoteKnowlage)
        {
            // Index the know latest version for every system by instanceId (for descrimination)
            Dictionary<string, long> index = remoteKnowlage.IndexKnowlage();
            // Establish a list of versions for which we need new data
            List<KeyValuePair<string, long>> newer = new List<KeyValuePair<string, long>>();
            // A system the remote side has never heard of is queried from version 0, so all of its
            // items are sent.
            long v;
            foreach (KnowlageItem item in _localKnowlage)
            {
                if (index.TryGetValue(item.SystemInstanceId, out v))
                {
                    if (v < item.Version)
                        newer.Add(new KeyValuePair<string, long>(item.SystemInstanceId, v));
                }
                else
                {
                    newer.Add(new KeyValuePair<string, long>(item.SystemInstanceId, 0));
                }
            }

            // Generate a change set of all of the data that differs by request
            ChangeSet set = new ChangeSet();
            ItemQueryResult retItem;
            // Items never yet given sync data are added once per type, in addition to the
            // version-based queries.
            foreach (string type in itemTypes)
            {
                foreach (KeyValuePair<string, long> pair in newer)
                {
                    retItem = QueryBySystemAndVersion(type, pair.Key, pair.Value);
                    set = ChangeSet.Merge(set, ChangeSet.FromQueryResult(retItem));
                }
                set = ChangeSet.Merge(set, ChangeSet.FromQueryResult(QueryNewForSync(type)));
            }
            return set;
        }

        /// <summary>
        /// Processes changes required to be made by this store based on changes by an external system.
        /// Returns a set of conflicts that require user intervention.
        /// Any conflict which is not returned will be handled internally (i.e. it has been resolved).
        /// </summary>
        /// <param name="remoteKnowlage">The remote known updates</param>
        /// <param name="changes">The changes which need to be made</param>
        public ConflictSet ProcessChanges(KnownUpdates remoteKnowlage, ChangeSet changes)
        {
            // Start must run before the stream so reconciliation sees the remote knowledge; Finish
            // then clears it.
            ProcessChangesStart(remoteKnowlage);
            ConflictSet conflicts = ProcessChangesStream(changes);
            conflicts = ConflictSet.Merge(conflicts, ProcessChangesFinish());
            return conflicts;
        }

        private KnownUpdates _remoteKnowlage;
        public void ProcessChangesStart(KnownUpdates remoteKnowlage)
        {
            _remoteKnowlage = remoteKnowlage;
        }

        /// <summary>
        /// Called repeatedly to process changes to the data store.
        /// </summary>
        /// <param name="changes">The changes to be made</param>
        /// <returns>Any conflicts which should be resolved by the user</returns>
        public ConflictSet ProcessChangesStream(ChangeSet changes)
        {
            ChangeSet toUpdate, toAdd, toDelete;
            ConflictSet conflicts;

            // Reconciliation splits incoming changes into adds, updates and conflicts; deletions
            // arrive inside the update set and are split out next.
            SyncHelper.ReconcileLocalData(this, changes, _localKnowlage, _remoteKnowlage, out toUpdate, out toAdd, out conflicts);
            toUpdate.SplitToUpdateAndDelete(out toUpdate, out toDelete);

            // Adds run before updates and deletes so later steps in this batch can find newly
            // created objects.
            AddItems(toAdd);
            UpdateItems(toUpdate);
            // Items still in use are not deleted; they are reported back as conflicts for the
            // user.
            DeleteItems(toDelete, conflicts);

            return conflicts;
        }

        public ConflictSet ProcessChangesFinish()
        {
            _remoteKnowlage = null;
            return new ConflictSet();
        }

        /// <summary>
        /// Removes only the first item with a matching sync id.
        /// </summary>
        private void RemoveItem(DataObject dataObject, ChangeSet set)
        {
            for (int x = 0; x < set.Items.Count; x++)
            {
                if (set.Items[x].ItemId == dataObject.SyncId)
                {
                    set.Items.RemoveAt(x);
                    break; // only one
                }
            }
        }

        private void ConditionalAddItem(string dataType, DataObject dataObject, ChangeSet set)
        {
            foreach (ChangeSetItem item in set.Items)
                if (item.ItemId == dataObject.SyncId)
                    return; // exists...

            set.Items.Add(new ChangeSetItem(dataType, dataObject.SyncId, dataObject.UpdateInstance, dataObject.UpdateVersion, dataObject));
        }

        private void ConditionalAddItem(ChangeSetItem toAdd, ChangeSet set)
        {
            foreach (ChangeSetItem item in set.Items)
                if (item.ItemId == toAdd.ItemId)
                    return; // exists...

            set.Items.Add(toAdd);
        }

        /// <summary>
        /// Applies the user's conflict choices; an item still in use here is kept rather than
        /// deleted.
        /// </summary>
        public void ProcessConflicts(ChangeSet toUpdate, ChangeSet toAdd)
        {
            ChangeSet toDelete;
            toUpdate.SplitToUpdateAndDelete(out toUpdate, out toDelete);
            AddItems(toAdd);
            UpdateItems(toUpdate);
            DeleteItems(toDelete, new ConflictSet());
        }

        public void PrepareForCommit(KnownUpdates remoteKnowlage)
        {
            // Foreign keys are resolved only now, after all adds and updates, because referenced
            // items may arrive in any order.
            SetKeys();

            IList<KnowlageItem> toUpdate;
            IList<KnowlageItem> toAdd;
            // Knowledge is written inside the same transaction, so it only becomes permanent if
            // the data commits too.
            SyncHelper.ReconcileKnowlage(InstanceId, _localKnowlage, remoteKnowlage, out toUpdate, out toAdd);

            SetKnowlage(toUpdate, toAdd);

            // Tasks whose timing events changed need their activations reloaded and totals
            // recalculated before saving.
            IDictionary<TimerData, object> tasksForRefresh = GetAllTasksForRefresh();
            RefreshTasks(tasksForRefresh.Keys);
            // Ordering runs after refresh so tasks renumbered here are saved by SaveTasks along
            // with the rest.
            NormalizeTasksOrder(tasksForRefresh);
            SaveTasks(tasksForRefresh.Keys);
        }

        /// <summary>
        /// Commits changes which were made
        /// </summary>
        public void Commit()
        {
            _transaction.Commit();
        }

        /// <summary>
        /// Undoes changes which were made
        /// </summary>
        public void Rollback()
        {
            // Disposing the transaction without committing discards the changes.
            _transaction.Dispose();
        }

        /// <summary>
        /// Closes the synchronization process
        /// </summary>
        public void Close()
        {
            if (_owner != null)
                _owner.CloseSystem();
            _repository.Close();
        }

        public void KeepAlive()
        {
        }

        public ItemQueryResult QueryBySyncId(string itemType, string[] syncIds)
        {
            List<ISynchronizableItem> queried = new List<ISynchronizableItem>();
            List<DeletedItem> deleted = new List<DeletedItem>();
            Type objType;
            if (_itemTypes.TryGetValue(itemType, out objType))
            {
                object found;
                string deleter;
                long deleteTransactionVesion;
                foreach (string syncId in syncIds)
                {
                    // A sync id with neither a live object nor delete info is left out of both
                    // lists.
                    if (_repository.TryGetBySyncId(objType, syncId, out found))
                    {
                        queried.Add(CreateItem(found));
                    }
                    else if (_repository.TryGetDeleteInfo(syncId, out deleter, out deleteTransactionVesion))
                    {
                        deleted.Add(new DeletedItem(syncId, deleter, deleteTransactionVesion));
                    }
                }
            }
            else
            {
                // Unknown type names are an error rather than an empty result.
                throw new Exception("Unknown item type " + itemType);
            }
            return new ItemQueryResult(itemType, queried, deleted);
        }

        private string InstanceId
        {
            get
            {
                return _repository.DbId;
            }
        }

        private void SetKnowlage(IList<KnowlageItem> toUpdate, IList<KnowlageItem> toAdd)
        {
            Dictionary<string, long> lookup = new Dictionary<string, long>();
            foreach (KnowlageItem item in toUpdate)
            {
                lookup.Add(item.SystemInstanceId, item.Version);
            }
            long version;
            foreach (RemoteSystemInfo info in _repository.GetAllRemoteSystems())
            {
                if (lookup.TryGetValue(info.SystemId, out version))
                {
                    info.LastSyncTransaction = version;
                    _repository.Save(info);
                }
            }
            foreach (KnowlageItem item in toAdd)
            {
                // The local database's own id is never stored as a remote system.
                if (item.SystemInstanceId != _repository.DbId)
                {
                    RemoteSystemInfo rsi = _container.GetObject<RemoteSystemInfo>();
                    rsi.SystemId = item.SystemInstanceId;
                    rsi.LastSyncTransaction = item.Version;
                    _repository.Save(rsi);
                }
            }
        }

        private IDictionary<TimerData, object> GetAllTasksForRefresh()
        {
            Dictionary<TimerData, object> sorted = new Dictionary<TimerData, object>();
            foreach (object d in _allDeleted)
            {
                // Deleted timing events still mark their owner task for recalculation.
                if (d is TimerActivation)
                {
                    var activation = (TimerActivation)d;
                    if (activation.Owner != null)
                        sorted[activation.Owner] = null;
                }
            }
            foreach (object u in _allUpdated)
            {
                if (u is TimerData)
                    sorted[(TimerData)u] = null;
                if (u is TimerActivation)
                {
                    var activation = (TimerActivation)u;
                    if (activation.Owner != null)
                        sorted[(activation.Owner)] = null;
                }
            }
            return sorted;
        }

        private void RefreshTasks(IEnumerable<TimerData> list)
        {
            foreach (TimerData task in list)
            {
                task.DropActivations();
                task.LoadActivations();
                //  Do this now, to save us some cycles
                task.ForceRecalcTimes();
                task.CentralSourceId = CentralSourceId;
            }
        }

        /// <summary>
        /// Renumbers orders to be strictly increasing from 1. Example: orders 1, 1, 5, 5 become 1,
        /// 2, 5, 6; gaps are kept, only clashes and values below the running count move.
        /// </summary>
        private void NormalizeTasksOrder(IDictionary<TimerData, object> processed)
        {
            int curOrder = 1;
            foreach (TimerData task in _repository.GetAllTimersForNormalize(-1))
            {
                if (task.Order < curOrder)
                {
                    task.Order = curOrder;
                    // Renumbered tasks join the set so they are saved.
                    processed[task] = null;
                }
                else
                {
                    curOrder = task.Order;
                }
                curOrder++;
            }
        }

        private void SaveTasks(IEnumerable<TimerData> list)
        {
            foreach (TimerData task in list)
                _repository.Save(task);
        }

        private void AddItems(ChangeSet toAdd)
        {
            foreach (ChangeSetItem d in toAdd.Items)
            {
                // We can end up with an "add" if another system created an item which had the same "sync id" (for items synced from non yatimer systems)
                if (_syncIdToLocalKey.ContainsKey(d.ItemId))
                {
                    object obj= _syncIdToLocalKey[d.ItemId];
                    ((DataObject)d.Data).ToObject(obj, _defs);
                    _repository.Save(obj);
                }
                else
                {
                    // Resolve possible collisions
                    DeleteMarker marker = _repository.TryGetDeleteMarker(d.ItemId);
                    if (marker != null)
                        _repository.Delete(marker);
                    // Create the item
                    object obj = CreateObjectFromItem(d);
                    _allUpdated.Add(obj);
                    _responsibleDataObject.Add(obj, (DataObject)d.Data);
                    _repository.Save(obj);
                    _syncIdToLocalKey.Add(d.ItemId, obj);
                }
            }
        }

        private object CreateObjectFromItem(ChangeSetItem item)
        {
            Type objType;
            if (!_itemTypes.TryGetValue(item.DataItemType, out objType))
                throw new Exception("Unknown item type");

            object obj = _container.GetObject(objType);
            ((DataObject)item.Data).ToObject(obj, _defs);
            return obj;
        }

        private void UpdateItems(ChangeSet toUpdate)
        {
            foreach (ChangeSetItem d in toUpdate.Items)
            {
                Type objType;
                if (!_itemTypes.TryGetValue(d.DataItemType, out objType))
                    throw new Exception("Unknown item type " + d.DataItemType);

                object obj = _repository.GetBySyncId(objType, d.ItemId);
                LoadObjectFromItem(obj, d);
                _allUpdated.Add(obj);
                // A later batch of the same sync may update the item again; the last data wins.
                _responsibleDataObject[obj] = (DataObject)d.Data;
                _repository.Save(obj);
                _syncIdToLocalKey[d.ItemId] = obj;
            }
        }

        private void LoadObjectFromItem(object obj, ChangeSetItem item)
        {
            ((DataObject)item.Data).ToObject(obj, _defs);
        }

        private void DeleteItems(ChangeSet toDelete, ConflictSet conflicts)
        {
            List<KeyValuePair<ChangeSetItem, ISupportIsInUse>> availableToDelete = new List<KeyValuePair<ChangeSetItem, ISupportIsInUse>>();
            foreach (ChangeSetItem d in toDelete.Items)
            {
                Type objType;
                if (!_itemTypes.TryGetValue(d.DataItemType, out objType))
                    throw new Exception("Unknown item type");

                object obj;
                if (_repository.TryGetBySyncId(objType, d.ItemId, out obj))
                {
                    ISupportIsInUse inUse = obj as ISupportIsInUse;
                    if (inUse != null)
                        availableToDelete.Add(new KeyValuePair<ChangeSetItem, ISupportIsInUse>(d, inUse));
                    else
                    {
                        _allDeleted.Add(obj);
                        _repository.Delete(obj);
                    }
                }
                else
                {
                    // Deleting something never present locally still records a marker so the
                    // deletion spreads to other systems.
                    _repository.CreateDeleteMarker(d.ItemId, objType);
                }
            }

            // In-use checks run after all plain deletes, so they see the state left by this batch.
            foreach (KeyValuePair<ChangeSetItem, ISupportIsInUse> td in availableToDelete)
            {
                // An in-use item is kept and returned as a conflict holding its local data.
                if (td.Value.IsInUse())
                {
                    ISynchronizableItem item = CreateItem(td.Value);
                    conflicts.Items.Add(new ConflictSetItem { ItemId = td.Key.ItemId, ItemType = td.Key.DataItemType, LocalData = item, LocalInstance = item.UpdateInstance, LocalVersion = item.UpdateVersion, LocalIsInUse = true });
                }
                else
                    _repository.Delete(td.Value);
            }
        }

        private void SetKeys()
        {
            DataObject.LookupBySyncId lookup = null;

            foreach (object u in _allUpdated)
            {
                DataObject dObj = _responsibleDataObject[u];
                object obj = u;
                if (lookup == null)
                    lookup = new DataObject.LookupBySyncId(delegate(Type objectType, string syncId)
                    {
                        object found;
                        if (!_syncIdToLocalKey.TryGetValue(syncId, out found))
                            found = _repository.GetBySyncId(objectType, syncId);
                        return found;
                    });
                dObj.SetForeignKeys(obj, lookup, _defs);
                _repository.Save(u);
            }
        }

        private ItemQueryResult CollectionToQueryResult<T>(string itemType, IEnumerable<T> source)
        {
            List<ISynchronizableItem> queried = new List<ISynchronizableItem>();
            foreach (T obj in source)
                queried.Add(CreateItem(obj));
            return new ItemQueryResult(itemType, queried, new List<DeletedItem>());
        }

        private ItemQueryResult QueryNewForSync(string itemType)
        {
            Type objType;
            if (_itemTypes.TryGetValue(itemType, out objType))
            {
                return CollectionToQueryResult<object>(itemType, _repository.FindNewForSync(objType));
            }
            throw new Exception("Unknown item type \"" + itemType + "\"");
        }

        private ItemQueryResult QueryBySystemAndVersion(string itemType, string systemId, long version)
        {
            Type objType;
            if (_itemTypes.TryGetValue(itemType, out objType))
            {
                return QueryForTypeBySystemAndVersion(objType, itemType, systemId, version);
            }
            throw new Exception("Unknown item type \"" + itemType + "\"");
        }

        private ItemQueryResult QueryForTypeBySystemAndVersion(Type itemType, string typeName, string systemId, long version)
        {
            List<ISynchronizableItem> queried = new List<ISynchronizableItem>();
            foreach (object obj in _repository.FindByUpdater(itemType, systemId, version))
                queried.Add(CreateItem(obj));
            List<DeletedItem> deleted = new List<DeletedItem>();
            foreach (DeleteMarker marker in _repository.FindDeleteMarkers(itemType, systemId, version))
                deleted.Add(new DeletedItem(marker.SyncId, marker.Deleter, marker.Version));
            return new ItemQueryResult(typeName, queried, deleted);
        }

        private ISynchronizableItem CreateItem(object obj)
        {
            // Items without sync data get it before conversion, so they carry a sync id and
            // version.
            _repository.PrepareSyncDataIfNeeded(obj);
            return DataObject.FromObject(obj, _defs, delegate(Type objectType, object id)
            {
                return _repository.FindById(objectType, id);
            });
        }
    }
}
