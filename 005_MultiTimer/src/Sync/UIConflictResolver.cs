/*
 * Implements IConflictResolver by sorting each conflict between local and remote data. Deletions
 * on one side are resolved automatically, and items changed on both sides are shown in a
 * SyncConflicts dialog. The work runs on the owner window's dispatcher through SmartInvoke, while
 * the calling thread waits and calls KeepAlive on the partner every 30 seconds. Each resolved
 * conflict then turns the chosen side's data into a ChangeSetItem in one of four change sets
 * returned to the caller: updates and additions for local, and updates and additions for remote.
 */
using System;
using System.Windows;
using System.Collections.Generic;

using yaTimerSyncLib.Sync;
using MultiTimer.Sync;
using System.Threading;

namespace MultiTimer.Sync
{
    public class UIConflictResolver : IConflictResolver
    {
        private Window _uiOwner;
        private ISynchronizationPartner _keepAlive;

        public string LocalName { get; private set; }
        public string RemoteName { get; private set; }

        /// <summary>
        /// Filled inside ResolveConflict. While the dialog is shown it holds only conflicts changed
        /// on both sides that still have differences; the automatically resolved ones are appended
        /// afterwards.
        /// </summary>
        public List<ConflictDescription> Conflicts { get; private set; }
        
        public enum ConflictType
        {
            ChangedInLocalAndRemote,
            ChangedInLocalDeletedInRemote,
            ChangedInRemoteDeletedInLocal,
            InUseInLocalDeletedInRemote,
            InUseInRemoteDeletedInLocal
        }

        public class ConflictDescription
        {
            public ConflictType Type { get; set; }
            /// <summary>
            /// Counts only the conflicts shown to the user. If two are shown (1, 2) and an
            /// automatic one comes next, it also gets 3, as does the next shown conflict.
            /// </summary>
            public int Number { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// The filtered property differences; null when either side has been deleted.
            /// </summary>
            public IList<ConflictValue> Properties { get; set; }

            public ConflictResolution? Resolution { get; set; }
            public ConflictSetItem Item;
        }

        public enum ConflictResolution
        {
            UseLocal,
            UseRemote
        }

        private SyncTypesUIData _typeData = new SyncTypesUIData();

        public UIConflictResolver(Window uiOwner, ISynchronizationPartner keepAlive)
        {
            _uiOwner = uiOwner;
            _keepAlive = keepAlive;
        }

        /// <summary>
        /// Runs action on the UI thread and blocks the caller until it ends. ready is set inside
        /// the lock, so once WaitOne returns the UI thread already holds lockObject. TryEnter
        /// succeeds only after action finishes, and each 30-second timeout triggers a KeepAlive
        /// call.
        /// </summary>
        private void SmartInvoke(Action<Object> action)
        {
            Exception ex = null;
            ManualResetEvent ready = new ManualResetEvent(false);

            object lockObject = new object();

            _uiOwner.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action<object>(
                    delegate(object o)
                    {
                        lock (lockObject)
                        {
                            ready.Set();

                            try
                            {
                                action(null);
                            }
                            catch (Exception e)
                            {
                                ex = e;
                            }
                        }
                    }),
              null);

            ready.WaitOne();

            while (!Monitor.TryEnter(lockObject, 30 * 1000))
                _keepAlive.KeepAlive();

            Monitor.Exit(lockObject);

            // The exception is rethrown on the calling thread; a cancellation keeps its type and
            // any other error is wrapped.
            if (ex != null)
            {
                if (ex is yaTimerSyncLib.CanceledByUserException)
                {
                    throw new yaTimerSyncLib.CanceledByUserException();
                }
                else
                {
                    throw new Exception(ex.Message, ex);
                }
            }
        }

        public void ResolveConflict(ConflictSet allConflicts, string localSystemName, string remoteSystemName, out ChangeSet updateInLocal, out ChangeSet addToLocal, out ChangeSet updateInRemote, out ChangeSet addToRemote)
        {
            // These locals hold the results from the UI-thread delegate, because C# does not allow
            // out parameters inside an anonymous method.
            ChangeSet _updateInLocal = null;
            ChangeSet _addToLocal = null;
            ChangeSet _updateInRemote = null;
            ChangeSet _addToRemote = null;

            SmartInvoke(
                new Action<Object>(
            delegate(Object o)
            {
            LocalName = localSystemName;
            RemoteName = remoteSystemName;

            List<ConflictDescription> autoResolve = new List<ConflictDescription>();

            Conflicts = new List<ConflictDescription>();

            int conflictNumber = 1;
            ConflictDescription conflictDescription;

            foreach (var conflict in allConflicts.Items)
            {
                // A null RemoteData means the item is deleted remotely, and a null LocalData means
                // it is deleted locally; the InUse flags choose the in-use variant. Differences
                // are computed only when both sides exist.
                conflictDescription = new ConflictDescription()
                {
                    Type =
                        conflict.RemoteData == null ? (conflict.LocalIsInUse ? ConflictType.InUseInLocalDeletedInRemote : ConflictType.ChangedInLocalDeletedInRemote)
                        : conflict.LocalData == null ? (conflict.RemoteIsInUse ? ConflictType.InUseInRemoteDeletedInLocal : ConflictType.ChangedInRemoteDeletedInLocal)
                        : ConflictType.ChangedInLocalAndRemote,

                    Number = conflictNumber,

                    Name = GetItemName(conflict),

                    Properties = conflict.LocalData == null || conflict.RemoteData == null ? null : SyncExtentions.ToList<ConflictValue>(_typeData.FilterDiff(conflict.ItemType, conflict.LocalData.GetDiffrence(conflict.RemoteData))),

                    Item = conflict
                };

                // A deletion on one side resolves toward the side that still has the data and is
                // never shown. A change on both sides is shown only if its filtered diff is not
                // empty; otherwise it is dropped and produces no change.
                switch(conflictDescription.Type)
                {
                    case ConflictType.ChangedInLocalDeletedInRemote:
                    case ConflictType.InUseInLocalDeletedInRemote:
                        conflictDescription.Resolution = ConflictResolution.UseLocal;
                        autoResolve.Add(conflictDescription);
                        break;

                    case ConflictType.ChangedInRemoteDeletedInLocal:
                    case ConflictType.InUseInRemoteDeletedInLocal:
                        conflictDescription.Resolution = ConflictResolution.UseRemote;
                        autoResolve.Add(conflictDescription);
                        break;

                    case ConflictType.ChangedInLocalAndRemote:
                        if (conflictDescription.Properties.Count > 0)
                        {
                            Conflicts.Add(conflictDescription);
                            conflictNumber++;
                        }
                        break;

                    default:
                        throw new Exception("Unknown conflict type");
                }
            }

            // A dialog result that is not true aborts the whole resolution with
            // CanceledByUserException, before any change set is built.
            if (Conflicts.Count > 0)
            {
                SyncConflicts f = new SyncConflicts();

                f.Owner = _uiOwner;

                f.DataContext = this;

                bool? result = f.ShowDialog();

                if (!result.HasValue || !result.Value)
                {
                    throw new yaTimerSyncLib.CanceledByUserException();
                }
            }

            _updateInLocal = new ChangeSet();
            _addToLocal = new ChangeSet();
            _updateInRemote = new ChangeSet();
            _addToRemote = new ChangeSet();

            // The automatically resolved items are added after the user's items, so one loop
            // builds every change set.
            Conflicts.AddRange(autoResolve);

            // UseLocal sends local data to remote, as an add when remote lacks the item and as an
            // update otherwise; UseRemote does the same toward local. Example: a task deleted
            // remotely but in use locally gets UseLocal and goes into addToRemote with
            // LocalInstance and LocalVersion.
            foreach (var conflict in (IEnumerable<ConflictDescription>)Conflicts)
            {
                if (conflict.Resolution == ConflictResolution.UseLocal)
                {
                    if (conflict.Item.RemoteData == null)
                    {
                        _addToRemote.Items.Add(new ChangeSetItem(
                            conflict.Item.ItemType, conflict.Item.ItemId, conflict.Item.LocalInstance, conflict.Item.LocalVersion,
                            conflict.Item.LocalData));
                    }
                    else
                    {
                        _updateInRemote.Items.Add(new ChangeSetItem(
                            conflict.Item.ItemType, conflict.Item.ItemId, conflict.Item.LocalInstance, conflict.Item.LocalVersion,
                            conflict.Item.LocalData));
                    }
                }
                else if (conflict.Resolution == ConflictResolution.UseRemote)
                {
                    if (conflict.Item.LocalData == null)
                    {
                        _addToLocal.Items.Add(new ChangeSetItem(
                            conflict.Item.ItemType, conflict.Item.ItemId, conflict.Item.RemoteInstance, conflict.Item.RemoteVersion,
                            conflict.Item.RemoteData));
                    }
                    else
                    {
                        _updateInLocal.Items.Add(new ChangeSetItem(
                            conflict.Item.ItemType, conflict.Item.ItemId, conflict.Item.RemoteInstance, conflict.Item.RemoteVersion,
                            conflict.Item.RemoteData));
                    }
                }
                else
                {
                    // A shown conflict left without a Resolution ends here with an exception,
                    // which SmartInvoke rethrows to the caller.
                    throw new Exception();
                }
            }

            })
            );

            // Assigned only after SmartInvoke has returned, once the UI-thread work is done.
            updateInLocal = _updateInLocal;
            addToLocal = _addToLocal;
            updateInRemote = _updateInRemote;
            addToRemote = _addToRemote;

        }

        private string GetItemName(ConflictSetItem item)
        {
            return _typeData.GetItemName(item);
        }
    }
}
