/*
 * Runs the data-access layer against a temporary SQLite file. Saved classes map their properties
 * to columns through attributes, and a proxy type serves lazily loaded Client references. Each
 * test opens several DataAccessManager instances on the same file, to see what a separate
 * connection reads back. The tests cover saving; selecting with a condition, ordering and skip;
 * lazy loading; rollback when a transaction is disposed without commit; deletion with delete
 * markers; upgrading a file that lacks a column; and the rules on transactions and in-use objects.
 * Every manager opened is closed, and the file is removed, on dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LorriNo.Core.DataAccess;
using LorriNo.Core.IoC;
using LorriNo.Core.Sync;
using Xunit;

namespace Tests
{
    [SavedClass("Client")]
    public class Client : SynchronizableObjectBase, ISupportIsInUse
    {
        [SavedProperty("ClientId", PrimaryKey = true)] public virtual int Id { get; set; }
        [SavedProperty("Name")] public virtual string Name { get; set; }
        [SavedProperty("Rate")] public virtual double Rate { get; set; }
        /// <summary>
        /// Not saved; IsInUse reports it, and the third test sets it so that Delete refuses the
        /// object.
        /// </summary>
        public bool InUse;
        public virtual bool IsInUse() { return InUse; }
    }

    /// <summary>
    /// The attribute limits this provider to IDbProxy&lt;Client&gt;; the first test gets one back
    /// as a Work's Client and expects it to stay unloaded until Name is read.
    /// </summary>
    [ServiceProvider(OnlySupport = new[] { typeof(IDbProxy<Client>) })]
    public class ClientProxy : Client, IDbProxy<Client>
    {
        DataAccessManager _manager; Type _type; object _id;
        public bool IsLoaded { get; set; }
        public Type ObjectType { get { return _type; } }
        public void SetObjectData(DataAccessManager manager, Type objectType, object objectId) { _manager = manager; _type = objectType; _id = objectId; }
        // Reading Name on an unloaded proxy asks the manager to load the row by the stored type
        // and id; the test expects IsLoaded to be true afterwards.
        public override string Name { get { if (!IsLoaded) _manager.LoadProxy(this, _type, _id); return base.Name; } set { base.Name = value; } }
    }

    [SavedClass("Work")]
    public class Work : SynchronizableObjectBase
    {
        [SavedProperty("WorkId", PrimaryKey = true)] public virtual int Id { get; set; }
        [SavedProperty("Title")] public virtual string Title { get; set; }
        /// <summary>
        /// Nullable lets the Started column hold no value.
        /// </summary>
        [SavedProperty("Started", Nullable = true)] public virtual DateTime? Started { get; set; }
        /// <summary>
        /// Stored as the ClientId column; when read back, the first test finds a proxy here rather
        /// than a loaded Client.
        /// </summary>
        [SavedReference("ClientId")] public virtual Client Client { get; set; }
    }

    [SavedClass("Setting")]
    public class Setting : IHasOriginalValues
    {
        [SavedProperty("SettingId", PrimaryKey = true)] public virtual int Id { get; set; }
        [SavedProperty("Value")] public virtual string Value { get; set; }
        /// <summary>
        /// Values recorded as saved; the third test sets them equal to the current value before a
        /// second Save.
        /// </summary>
        public Dictionary<string, object> OriginalValues { get; set; }
    }

    /// <summary>
    /// AutomaticPrimaryKey is off, so SyncId itself is the key; the first test reads these rows to
    /// see which deleted objects were recorded.
    /// </summary>
    [SavedClass("DeleteMarkers", AutomaticPrimaryKey = false)]
    public class Marker : IDeleteMarker
    {
        [SavedProperty("SyncId", PrimaryKey = true)] public string SyncId { get; set; }
        [SavedProperty("Type")] public string Type { get; set; }
        [SavedProperty("Deleter")] public string Deleter { get; set; }
        [SavedProperty("Version")] public long Version { get; set; }
    }

    public class DataAccessTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own file and no data is
        /// shared.
        /// </summary>
        readonly string _file = Path.GetTempFileName();
        readonly List<DataAccessManager> _open = new List<DataAccessManager>();

        /// <summary>
        /// Each call opens a fresh manager on the same file, with its own container, and registers
        /// this assembly's saved classes; the list keeps the manager so Dispose can close it.
        /// </summary>
        DataAccessManager Open()
        {
            var manager = new DataAccessManager(TestContainer.Create());
            manager.AddAssembly(typeof(DataAccessTests).Assembly);
            manager.Open(_file);
            _open.Add(manager);
            return manager;
        }

        public void Dispose()
        {
            foreach (var manager in _open) manager.Close();
            // Pooled SQLite connections can keep the file open after Close, so the pools are
            // cleared before the file is deleted.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            File.Delete(_file);
        }

        [Fact]
        public void SavesSelectsLoadsLazilyRollsBackAndDeletes()
        {
            var db = Open();
            db.CreateTabels("main");
            var acme = new Client { Name = "Acme", Rate = 2.5 };
            var start = new DateTime(2026, 1, 2, 3, 4, 5);
            using (var tx = db.BeginTransaction(false))
            {
                db.Save(acme);
                db.Save(new Work { Title = "design", Started = start, Client = acme });
                db.Save(new Work { Title = "later", Started = start.AddDays(3), Client = acme });
                // Gives acme its sync id inside the transaction; the assertion below expects the
                // form DbId:Client:1.
                db.EnsureSyncData(acme);
                tx.Commit();
            }
            // The first Client saved gets key 1 from the automatic primary key.
            Assert.Equal(1, acme.Id);
            Assert.Equal(db.DbId + ":Client:1", acme.SyncId);

            var reader = Open();
            reader.ReadDbInfo();
            // The condition keeps only work started before one day after start, so "later", which
            // starts three days after start, is filtered out.
            var found = reader.CreateSelectQuery(typeof(Work)).Where("Started < :end").Parameters(":end", start.AddDays(1)).Execute<Work>();
            var work = Assert.Single(found);
            Assert.Equal("design", work.Title);
            // Ordering the two works by Started and skipping one leaves only the later work.
            Assert.Equal("later", Assert.Single(reader.CreateSelectQuery(typeof(Work)).OrderBy("Started").Skip(1).Execute<Work>()).Title);
            var proxy = Assert.IsAssignableFrom<IDbProxy>(work.Client);
            Assert.False(proxy.IsLoaded);
            Assert.Equal("Acme", work.Client.Name);
            Assert.True(proxy.IsLoaded);

            // The transaction is disposed without Commit, so the change is rolled back; the test
            // expects both the row and the in-memory Title to be restored.
            using (reader.BeginTransaction(false))
            {
                work.Title = "changed";
                reader.Save(work);
            }
            Assert.Equal("design", work.Title);
            Assert.Equal("design", ((Work)Open().FindById(typeof(Work), 1)).Title);

            using (var tx = reader.BeginTransaction(false))
            {
                foreach (Work w in reader.Select<Work>(typeof(Work)))
                    reader.Delete(w);
                // Only acme was given sync data, so the test expects exactly one delete marker,
                // carrying the Client's SyncId and type name.
                reader.Delete(work.Client);
                tx.Commit();
            }
            var markers = Open().Select<Marker>(typeof(Marker));
            Assert.Equal(acme.SyncId, Assert.Single(markers).SyncId);
            Assert.Equal("Client", markers[0].Type);
            // A null condition selects every row, and none are left after the deletes.
            Assert.Empty(Open().Select(typeof(Work), null));
        }

        [Fact]
        public void UpgradesAnOlderFileThatLacksAColumn()
        {
            var db = Open();
            db.CreateTabels("old");
            // Copying every column except Rate into a new table and renaming it back leaves Client
            // as it would be in a file written before Rate existed.
            db.DirectQuery("Create Table Tmp As Select ClientId, Name, SyncId, LastUpdater, LastUpdateTransaction From Client");
            db.DirectQuery("Drop Table Client");
            db.DirectQuery("Alter Table Tmp Rename To Client");
            db.DirectQuery("Insert Into Client (ClientId, Name) Values (7, 'Old')");

            // NeedUpgrade returns a non-null value while the file's schema differs from the
            // classes, and null once the two match.
            var upgrade = db.NeedUpgrade();
            Assert.NotNull(upgrade);
            db.Upgrade(upgrade);

            Assert.Null(db.NeedUpgrade());
            var client = (Client)Open().FindById(typeof(Client), 7);
            // The added column reads back as 0.0 for the row that existed before the upgrade.
            Assert.Equal(0.0, client.Rate);
            Assert.Equal("Old", client.Name);
        }

        [Fact]
        public void RefusesWritesOutsideOneTransactionAndDeletesInUse()
        {
            var db = Open();
            db.CreateTabels("rules");
            var client = new Client { Name = "Busy", InUse = true };

            // Saving outside a transaction throws, and so does starting a second transaction while
            // one is open.
            Assert.Throws<Exception>(() => db.Save(client));
            using (var tx = db.BeginTransaction(false))
            {
                Assert.Throws<Exception>(() => db.BeginTransaction(false));
                db.Save(client);
                // InUse makes IsInUse return true, so Delete refuses the client.
                Assert.Throws<Exception>(() => db.Delete(client));
                tx.Commit();
            }
            Assert.Single(Open().Select(typeof(Client), "Name = 'Busy'"));

            // Saves and deletes inside a transaction that is never committed; the last assertion
            // expects nothing of it in the file.
            using (db.BeginTransaction(false))
            {
                var temporary = new Client { Name = "Temporary" };
                db.Save(temporary);
                db.Delete(temporary);
            }
            var setting = new Setting { Value = "same" };
            using (var tx = db.BeginTransaction(false))
            {
                db.Save(setting);
                // With original values equal to the current value, the second Save is expected to
                // complete without throwing.
                setting.OriginalValues = new Dictionary<string, object> { { "Value", "same" } };
                db.Save(setting);
                tx.Commit();
            }
            Assert.Empty(Open().Select(typeof(Client), "Name = 'Temporary'"));
        }
    }
}
