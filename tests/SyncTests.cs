/*
 * Tests synchronization between two in-memory partners, and the library's reconcile helpers on
 * their own. MemoryPartner keeps Note objects in a dictionary and stages a sync's work: accepted
 * changes and merged knowledge are collected while syncing and reach Notes and _knowledge only in
 * Commit, while Rollback drops the staged items. Knowledge pairs each writer's name with the
 * highest transaction number seen, and GetChanges sends each note whose writer and transaction the
 * other side has not yet seen. TakeRemote settles every conflict with the remote copy and records
 * the set it got, so a test can tell whether it was called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorriNo.Core.Sync;
using yaTimerSyncLib;
using yaTimerSyncLib.Sync;
using Xunit;

namespace Tests
{
    public class Note : SynchronizableObjectBase
    {
        [SyncName("Text")] public string Text { get; set; }
    }

    /// <summary>
    /// The library's caller hands SyncManager its partners; this one keeps notes in memory and
    /// reconciles through the library's own helpers.
    /// </summary>
    public class MemoryPartner : ISynchronizationPartner2, IQueryableSyncPartner
    {
        /// <summary>
        /// Registered once in the static constructor, before any instance converts a Note to or
        /// from a DataObject.
        /// </summary>
        static readonly DataObjectDefs Defs = new DataObjectDefs();
        static MemoryPartner() { Defs.RegisterDecoratedType(typeof(Note), "Note"); }

        /// <summary>
        /// Keyed by SyncId.
        /// </summary>
        public readonly Dictionary<string, Note> Notes = new Dictionary<string, Note>();
        /// <summary>
        /// Items accepted from the other side and held until Commit. BeginSync and Rollback empty
        /// it.
        /// </summary>
        readonly List<ChangeSetItem> _pending = new List<ChangeSetItem>();
        /// <summary>
        /// _knowledge is the committed knowledge. _pendingKnowledge is built by PrepareForCommit
        /// and takes its place only in Commit.
        /// </summary>
        KnownUpdates _knowledge = new KnownUpdates(), _pendingKnowledge;
        /// <summary>
        /// Last transaction number this partner stamped on a note. It starts at 0, so the first
        /// write is 1.
        /// </summary>
        long _version;
        public string Error;
        public bool FailCommit;

        public MemoryPartner(string name) { Name = name; }

        public string Name { get; private set; }
        public bool IsReadOnly { get { return false; } }
        public string[] SupportedTypes { get { return new[] { "Note" }; } }

        public void Write(string syncId, string text)
        {
            Note note;
            if (!Notes.TryGetValue(syncId, out note)) Notes[syncId] = note = new Note { SyncId = syncId };
            note.Text = text;
            note.LastUpdater = Name;
            // Each write stamps the note with this partner as LastUpdater and the next transaction
            // number, which is what GetChanges compares against the other side's knowledge.
            note.LastUpdateTransaction = ++_version;
        }

        public void BeginSync() { _pending.Clear(); _pendingKnowledge = null; }

        public KnownUpdates GetKnownUpdates()
        {
            var known = _knowledge.Clone();
            // This partner's own entry at _version is added to the result of Clone. _knowledge
            // itself never gets it.
            known.Items.Add(new KnowlageItem { SystemInstanceId = Name, Version = _version });
            return known;
        }

        public ChangeSet GetChanges(string[] otherSideSupportedTypes, KnownUpdates knowlage)
        {
            var known = knowlage.IndexKnowlage();
            var changes = new ChangeSet();
            foreach (var note in Notes.Values)
            {
                long version;
                // A note is sent when the other side has no entry for its last writer, or knows
                // that writer only up to an earlier transaction. For example, knowing laptop=2
                // sends a note stamped laptop 3 but not one stamped laptop 2.
                if (!known.TryGetValue(note.LastUpdater, out version) || version < note.LastUpdateTransaction)
                    changes.Items.Add(new ChangeSetItem("Note", note.SyncId, note.LastUpdater, note.LastUpdateTransaction, DataObject.FromObject(note, Defs, null)));
            }
            return changes;
        }

        public ItemQueryResult QueryBySyncId(string type, string[] syncIds)
        {
            // Ids with no note are left out, and no deletions are ever reported.
            var live = syncIds.Where(Notes.ContainsKey).Select(id => (ISynchronizableItem)DataObject.FromObject(Notes[id], Defs, null)).ToList();
            return new ItemQueryResult(type, live, new List<DeletedItem>());
        }

        public ConflictSet ProcessChanges(KnownUpdates remoteKnowlage, ChangeSet changes)
        {
            ChangeSet toUpdate, toAdd;
            ConflictSet conflicts;
            // Changes that don't clash with local edits come back as toUpdate and toAdd and are
            // staged. Clashing ones are returned for the caller to resolve.
            SyncHelper.ReconcileLocalData(this, changes, GetKnownUpdates(), remoteKnowlage, out toUpdate, out toAdd, out conflicts);
            ProcessConflicts(toUpdate, toAdd);
            return conflicts;
        }

        public void ProcessConflicts(ChangeSet toUpdate, ChangeSet toAdd)
        {
            // Updates are staged before adds, and Notes stays untouched until Commit.
            _pending.AddRange(toUpdate.Items);
            _pending.AddRange(toAdd.Items);
        }

        public void PrepareForCommit(KnownUpdates remoteKnowlage)
        {
            IList<KnowlageItem> toUpdate, toAdd;
            // Starts from the committed knowledge. Each toUpdate entry must already exist exactly
            // once, or Single throws, while toAdd entries carry new instance ids.
            _pendingKnowledge = _knowledge.Clone();
            SyncHelper.ReconcileKnowlage(Name, _pendingKnowledge, remoteKnowlage, out toUpdate, out toAdd);
            foreach (var item in toUpdate) _pendingKnowledge.Items.Single(k => k.SystemInstanceId == item.SystemInstanceId).Version = item.Version;
            foreach (var item in toAdd) _pendingKnowledge.Items.Add(item);
        }

        public void Commit()
        {
            // Throws before anything is applied, so a failed commit leaves Notes and _knowledge as
            // they were.
            if (FailCommit) throw new InvalidOperationException("disk full");
            foreach (var item in _pending)
            {
                var note = new Note();
                ((DataObject)item.Data).ToObject(note, Defs);
                // A fresh Note filled from the received data replaces any local note with the same
                // SyncId, including its LastUpdater and transaction.
                Notes[note.SyncId] = note;
            }
            _knowledge = _pendingKnowledge;
        }

        /// <summary>
        /// Clears only the staged items. _pendingKnowledge stays, but only Commit would apply it.
        /// </summary>
        public void Rollback() { _pending.Clear(); }
        public void RecordError(string error) { Error = error; }
        public void Close() { }
        public void KeepAlive() { }
    }

    /// <summary>Takes the remote side's value of every conflict.</summary>
    public class TakeRemote : IConflictResolver
    {
        /// <summary>
        /// Stays null until a conflict set is passed in.
        /// </summary>
        public ConflictSet Seen;

        public void ResolveConflict(ConflictSet allConflicts, string localSystemName, string remoteSystemName,
            out ChangeSet updateInLocal, out ChangeSet addToLocal, out ChangeSet updateInRemote, out ChangeSet addToRemote)
        {
            Seen = allConflicts;
            updateInLocal = new ChangeSet();
            addToLocal = new ChangeSet();
            updateInRemote = new ChangeSet();
            addToRemote = new ChangeSet();
            // Each conflict is copied into the local update set with the remote instance, version
            // and data. The three other sets stay empty.
            foreach (var c in allConflicts.Items)
                updateInLocal.Items.Add(new ChangeSetItem(c.ItemType, c.ItemId, c.RemoteInstance, c.RemoteVersion, c.RemoteData));
        }
    }

    public class SyncTests
    {
        [Fact]
        public void SynchronizesTwoPartnersAndPassesConflictsToTheResolver()
        {
            MemoryPartner laptop = new MemoryPartner("laptop"), stick = new MemoryPartner("stick");
            var resolver = new TakeRemote();
            laptop.Write("n1", "draft");
            laptop.Write("n2", "other");
            // laptop holds n1 and n2, stamped laptop 1 and 2, and stick knows nothing, so both
            // notes reach stick with no conflict and the resolver is never called.
            new SyncManager().Synchronize(laptop, stick, resolver);
            Assert.Equal("draft", stick.Notes["n1"].Text);
            Assert.Null(resolver.Seen);

            laptop.Write("n1", "laptop edit");
            stick.Write("n1", "stick edit");
            stick.Write("n2", "stick only");
            // n1 changed on both sides since the last sync, which makes one conflict. n2 changed
            // only on stick and arrives as a plain update.
            new SyncManager().Synchronize(laptop, stick, resolver);

            var conflict = Assert.Single(resolver.Seen.Items);
            Assert.Equal("n1", conflict.ItemId);
            var difference = Assert.Single(conflict.LocalData.GetDiffrence(conflict.RemoteData));
            Assert.Equal("Text", difference.PropertyName);
            // laptop is the local partner (the first argument), so taking the remote value gives
            // it stick's text.
            Assert.Equal("stick edit", laptop.Notes["n1"].Text);
            Assert.Equal("stick only", laptop.Notes["n2"].Text);

            resolver.Seen = null;
            // With nothing new on either side, a third sync produces no conflicts.
            new SyncManager().Synchronize(laptop, stick, resolver);
            Assert.Null(resolver.Seen);
        }

        [Fact]
        public void AFailedCommitRollsBackBothAndRecordsTheError()
        {
            MemoryPartner local = new MemoryPartner("local"), remote = new MemoryPartner("remote") { FailCommit = true };
            local.Write("n1", "text");

            // The commit failure comes out of Synchronize as the same exception type.
            Assert.Throws<InvalidOperationException>(() => new SyncManager().Synchronize(local, remote, new TakeRemote()));

            // A rolled-back partner has nothing left to commit.
            remote.FailCommit = false;
            remote.Commit();
            Assert.Empty(remote.Notes);
            Assert.Contains("disk full", local.Error);
            Assert.Contains("disk full", remote.Error);
        }

        [Fact]
        public void ReconcilingKnowledgeKeepsOnlyNewerEntriesOfOtherInstances()
        {
            var local = Knowledge(("me", 9), ("a", 5), ("b", 7));
            var remote = Knowledge(("me", 20), ("a", 7), ("b", 5), ("c", 1));
            IList<KnowlageItem> toUpdate, toAdd;

            // "me" is the local id, so its remote entry is ignored although 20 > 9. Entry a moves
            // from 5 to 7, b's older 5 is dropped, and c is unknown locally, so it is added.
            SyncHelper.ReconcileKnowlage("me", local, remote, out toUpdate, out toAdd);

            Assert.Equal("a,7", Assert.Single(toUpdate).ToString());
            Assert.Equal("c,1", Assert.Single(toAdd).ToString());
        }

        public class Entry : SynchronizableObjectBase
        {
            [SyncName("LocalId", Role = SyncRole.LocalPrimaryKey)] public int Id { get; set; }
        }

        [Fact]
        public void ALinkToAnUnknownSyncIdNamesIt()
        {
            var defs = new DataObjectDefs();
            defs.RegisterDecoratedType(typeof(Entry), "Entry");

            // The lookup finds nothing for any id, so resolving "gone" fails and the message names
            // it.
            var ex = Assert.ThrowsAny<Exception>(() => defs.LookupLocalKey((type, syncId) => null, typeof(Entry), "gone"));

            Assert.Contains("gone", ex.Message);
        }

        /// <summary>
        /// Builds knowledge entries in the order given.
        /// </summary>
        static KnownUpdates Knowledge(params (string id, long version)[] entries)
        {
            var known = new KnownUpdates();
            foreach (var e in entries) known.Items.Add(new KnowlageItem { SystemInstanceId = e.id, Version = e.version });
            return known;
        }
    }
}
