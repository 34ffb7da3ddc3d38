/*
 * Wraps a DataAccessManager to open the timer database and query it for timers, activations,
 * clients, projects, templates and sync data. A database must first be opened through
 * OpenOrCreatePrimary, OpenSecondary or CreateSecondary, each of which sets Path only once the
 * open or create call has returned. Most finders build SQL where clauses, often with status bit
 * tests from PrepareStatusFilterString, and pass parameters as ":name" keys. The sync members find
 * rows by updater and transaction number, by sync ID, and by delete marker. Dispose closes the
 * manager and drops it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using LorriNo.Core.DataAccess;
using LorriNo.Core.IoC;
using System.Data;
using System.Globalization;

namespace MultiTimer
{
    [ServiceProvider(ReusePolicy.SaveAndUseExisting)]
    public class Repository:IDisposable
    {
        DataAccessManager _dataAccess;
        string _path;

        /// <summary>
        /// Registers the executing assembly with the manager before any other call is made through
        /// this repository.
        /// </summary>
        protected Repository( DataAccessManager dam )
        {
            _dataAccess = dam;
            _dataAccess.AddAssembly(Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// Opens the database in ApplicationData.FilesLocation, creating the folder and the tables
        /// on first run and upgrading an existing file when the manager reports that it needs it.
        /// </summary>
        public void OpenOrCreatePrimary()
        {
            bool newDb = false;
            string parent = ApplicationData.FilesLocation;
            if (!Directory.Exists(parent))
            {
                Directory.CreateDirectory(parent);
            }
            string dbFile = System.IO.Path.Combine(parent, "yaTimer.db");
            // Existence must be checked before Open, because opening can create the file and the
            // new-database case would then never run.
            newDb = !File.Exists(dbFile);

            _dataAccess.Open(dbFile);
            if (newDb)
            {
                // A fresh database is created with an empty instance name, unlike CreateSecondary,
                // which passes one in.
                _dataAccess.CreateTabels(string.Empty);
            }
            else
            {
                // A non-null result means the file needs an upgrade, and that object is passed on
                // as the upgrade input.
                object data = this.CheckIfCurrentVersion();
                if (data != null)
                {
                    // need to upgrade the data
                    Upgrade(dbFile, data);
                }
                // Db info is read only after any upgrade has run.
                _dataAccess.ReadDbInfo();
            }
            _path = dbFile;
        }

        #region CRUD

        public IList<TimerData> FindReadyTimers()
        {
            return FindTasksByStatus(true, false, false, null);
        }

        public IList<TimerData> FindReadyTimers(string property, object[] value)
        {
            // With ready set and the other flags off, the filter comes out as "(Status & 1) = 0
            // AND (Status & 2) = 0".
            string statusFilter = PrepareStatusFilterString(true, false, false, null);
            StringBuilder criteria = new StringBuilder();
            Dictionary<string, object> parameters = new Dictionary<string, object>();

            // property is spliced into the SQL text as is, while each value goes through its own
            // numbered parameter (:value0, :value1, ...).
            criteria.Append("(" + statusFilter + ") And (");
            for(int i=0; i<value.Length; i++)
            {
                string paramName = "value" + i.ToString(CultureInfo.InvariantCulture);
                criteria.Append(property + " = :" +paramName + " Or ");
                parameters.Add(":" + paramName, value[i]);
            }
            // Removes the trailing " Or " left by the last pass of the loop; with two values the
            // result is "(status) And (p = :value0 Or p = :value1)".
            criteria.Length -= 4;
            criteria.Append(")");

            return this._dataAccess.Select<TimerData>(typeof(TimerData), criteria.ToString(),
                "TimerData.[Order]", parameters);
        }

        public void Close()
        {
            this._dataAccess.Close();
        }

        /// <summary>
        /// Saves each object in turn, in the order given.
        /// </summary>
        public void Save(params object[] dataObjects)
        {
            foreach (var obj in dataObjects)
                SaveObject(obj);
        }

        void SaveObject(object dataObject)
        {
            this._dataAccess.Save(dataObject);
        }

        /// <summary>
        /// Loads the owner's activations by its DbId, ordered by StartTime.
        /// </summary>
        public IList<TimerActivation> FindActivations(TimerData owner)
        {
            return _dataAccess.Select<TimerActivation>(typeof(TimerActivation),
                "TimerId=:owner", "StartTime", ":owner", owner.DbId);
        }

        /// <summary>
        /// Returns completed timers whose last Complete activation falls within start and end, both
        /// inclusive.
        /// </summary>
        public IList<TimerData> FindTasksByCompleteTime(DateTime start, DateTime end)
        {
            List<TimerData> candidates = new List<TimerData>();
            // The dictionary serves as a set, so each owner is added once even when several of its
            // activations match.
            Dictionary<TimerData, object> set = new Dictionary<TimerData, object>();

            // first find all
            ISelectQuery subQuery = _dataAccess.CreateSelectQuery(typeof(TimerActivation));
            // Only activations with Flags 2 are read; the query picks the candidate timers, which
            // the loop below then checks again.
            subQuery = subQuery.Where("Flags = 2 And (StartTime >= :start And StartTime <= :end) ")
                .Parameters(":start", start, ":end", end);
            subQuery = subQuery.Fetch("TimerId").OrderBy("StartTime");
            foreach (TimerActivation act in subQuery.Execute<TimerActivation>())
            {
                if (act.Owner.Complete && !set.ContainsKey(act.Owner))
                {
                    if (!set.ContainsKey(act.Owner))
                    {
                        set[act.Owner] = null;
                        candidates.Add(act.Owner);
                    }
                }
            }

            List<TimerData> result = new List<TimerData>();
            foreach (TimerData t in candidates)
            {
                // Activations are loaded just for this check and dropped afterwards, so the
                // candidates come back without them.
                t.LoadActivations();
                // A timer that was completed more than once is judged only by its latest
                // completion, so an earlier completion inside the range does not count.
                DateTime? dt = GetRealCompletionTime(t);
                if (dt.HasValue && dt.Value >= start && dt.Value <= end)
                    result.Add(t);
                t.DropActivations();
            }

            return result;
        }


        /// <summary>
        /// Works like FindTasksByCompleteTime, but for deleted timers: it reads activations with
        /// Flags 3 and checks the last Delete activation.
        /// </summary>
        public IList<TimerData> FindTasksByDeleteTime(DateTime start, DateTime end)
        {
            List<TimerData> candidates = new List<TimerData>();
            Dictionary<TimerData, object> set = new Dictionary<TimerData, object>();

            // first find all
            ISelectQuery subQuery = _dataAccess.CreateSelectQuery(typeof(TimerActivation));
            subQuery = subQuery.Where("Flags = 3 And (StartTime >= :start And StartTime <= :end)")
                .Parameters(":start", start, ":end", end);
            subQuery = subQuery.Fetch("TimerId").OrderBy("StartTime");
            foreach (TimerActivation act in subQuery.Execute<TimerActivation>())
            {
                if (act.Owner.Deleted && !set.ContainsKey(act.Owner))
                {
                    if (!set.ContainsKey(act.Owner))
                    {
                        set[act.Owner] = null;
                        candidates.Add(act.Owner);
                    }
                }
            }

            List<TimerData> result = new List<TimerData>();
            foreach (TimerData t in candidates)
            {
                t.LoadActivations();
                DateTime? dt = GetRealDeletionTime(t);
                if (dt.HasValue && dt.Value >= start && dt.Value <= end)
                    result.Add(t);
                t.DropActivations();
            }

            return result;
        }

        /// <summary>
        /// Walks the list from the end, so it returns the StartTime of the last Complete entry in
        /// the list, or null if there is none.
        /// </summary>
        public DateTime? GetRealCompletionTime(TimerData task)
        {
            for (int i = task.Activations.Count - 1; i >= 0; i--)
            {
                if (task.Activations[i].Type == TimerActivation.ActivationType.Complete)
                    return task.Activations[i].StartTime;
            }
            return null;
        }

        /// <summary>
        /// Walks backwards in the same way for the last Delete entry.
        /// </summary>
        DateTime? GetRealDeletionTime(TimerData task)
        {
            for( int i = task.Activations.Count-1; i>=0; i-- )
            {
                if (task.Activations[i].Type == TimerActivation.ActivationType.Delete)
                    return task.Activations[i].StartTime;
            }
            return null;
        }

        /// <summary>
        /// Builds an unexecuted query that combines the status filter with optional client,
        /// project, color and date clauses, joined with And.
        /// </summary>
        public ISelectQuery FindTasks(DateTime? start,
            DateTime? end, bool ready, bool complete, bool deleted, bool? notBillable,
            bool allClients, int? clientId, bool allProjects, int? projectId, bool allColors, string color)
        {
            ISelectQuery query = _dataAccess.CreateSelectQuery(typeof(TimerData));
            Dictionary<string, object> parameters = new Dictionary<string, object>();

            //build status portion of query
            string statusFilter = PrepareStatusFilterString(ready,complete,deleted,notBillable);

            //build client/project filter
            string clientFilter = null;
            if (!allClients)
            {
                // A null clientId and a clientId of 0 both select timers that have no client.
                if (clientId == null || clientId == 0)
                    clientFilter = "(ClientId is null or ClientId = 0)";
                else
                {
                    clientFilter = "(ClientId = :client)";
                    parameters.Add(":client", clientId.Value);
                }
            }

            if (!allProjects)
            {
                // clientFilter may still be null here; appending to a null string in C# treats it
                // as empty, so the first clause that is added stands alone.
                if( clientFilter != null)
                    clientFilter += " And ";
                if (projectId == null || projectId == 0)
                    clientFilter += "(ProjectId is null or ProjectId = 0)";
                else
                {
                    clientFilter += "(ProjectId = :project)";
                    parameters.Add(":project", projectId.Value);
                }
            }

            if (!allColors)
            {
                if (clientFilter != null)
                    clientFilter += " And ";
                clientFilter += "(Color = :color)";
                parameters.Add(":color", color);
            }

            //build dates, this is getting tricky
            //if both dates are provided, we need all timers with any activation in specified range or an activation that encloses it
            //if start is specified, we need any timer that has activation start after start
            //if end is specified, we need any timer that has activation starting before end
            //if none is specified - not restriction by dates
            if (start.HasValue)
            {
                if (clientFilter != null)
                    clientFilter += " And ";
                if (end.HasValue)
                {
                    // A closed activation matches if it overlaps the range; an open one (EndTime
                    // null) matches only if it starts inside it. With a range of 10 to 12, a
                    // closed activation from 9 to 11 matches, while an open activation that
                    // started at 9 does not.
                    clientFilter += "(TimerId in (Select TimerId From TimerActivation Where (endTime is not null And StartTime <= :end And EndTime >= :start) or (EndTime is Null And StartTime >= :start And StartTime <= :end)))";
                    parameters.Add(":start", start);
                    parameters.Add(":end", end);
                }
                else
                {
                    // Since only one of these branches runs, :start is added to the dictionary
                    // only once.
                    clientFilter += "(TimerId in (Select TimerId From TimerActivation Where StartTime >= :start Or (EndTime is not null and EndTime >= :start)))";
                    parameters.Add(":start", start);
                }
            }
            else
            {
                if (end.HasValue)
                {
                    if (clientFilter != null)
                        clientFilter += " And ";
                    clientFilter += "(TimerId in (Select TimerId From TimerActivation Where StartTime <= :end Or (EndTime is not null and EndTime <= :end)))";
                    parameters.Add(":end", end);
                }
            }
            // A null clientFilter leaves just the status clause, so with no filters at all only
            // the status test restricts the result.
            query = query.Where("("+statusFilter+")"+(clientFilter == null? string.Empty: " and (" + clientFilter + ")")).Parameters(parameters);
            // and create a query
            return query;
        }

        /// <summary>
        /// Bit 1 of Status marks complete and bit 2 marks deleted, and bit 8 is compared against
        /// notBillable. Leaving ready out requires bit 1 or 2 to be set. With complete false,
        /// deleted false and notBillable true, the result is "(Status &amp; 1) = 0 AND (Status
        /// &amp; 2) = 0 AND (Status &amp; 8) &lt;&gt; 0". If every clause is skipped, the result is
        /// an empty string.
        /// </summary>
        static string PrepareStatusFilterString(bool ready, bool complete, bool deleted,bool? notBillable)
        {
            List<string> clauses = new List<string>();

            if (!ready)
            {
                clauses.Add("(Status & 3) <> 0");
            }
            if (!complete)
            {
                clauses.Add("(Status & 1) = 0");
            }
            if (!deleted)
            {
                clauses.Add("(Status & 2) = 0");
            }
            if (notBillable != null)
            {
                if (notBillable.Value)
                {
                    clauses.Add("(Status & 8) <> 0");
                }
                else
                {
                    clauses.Add("(Status & 8) = 0");
                }
            }

            if (clauses.Count == 0)
                return string.Empty;
            if (clauses.Count == 1)
                return clauses[0];

            return string.Join(" AND ", clauses.ToArray());
        }

        /// <summary>
        /// The filter is wrapped in parentheses and the results are ordered by the Order column.
        /// </summary>
        public IList<TimerData> FindTasksByStatus(bool ready, bool complete, bool deleted, bool? notBillable)
        {
            string statusFilter = PrepareStatusFilterString(ready, complete, deleted, notBillable);

            return this._dataAccess.Select<TimerData>(typeof(TimerData), "(" + statusFilter + ")",
                "TimerData.[Order]");
        }

        public object FindById(Type type, object id)
        {
            return _dataAccess.FindById(type, id);
        }

        public IList<RemoteSystemInfo> GetAllRemoteSystems()
        {
            return _dataAccess.Select<RemoteSystemInfo>(typeof(RemoteSystemInfo));
        }

        /// <summary>
        /// Flags values 0 and 2 count as active and 1 and 3 as inactive, so bit 1 of Flags decides
        /// between them; names are sorted without regard to case.
        /// </summary>
        public IList<T> FindActive<T>()
        {
            return _dataAccess.Select<T>(typeof(T), 
                "Flags = 0 OR Flags = 2",
                "Name COLLATE NOCASE");
        }

        public IList<T> FindInactive<T>()
        {
            return _dataAccess.Select<T>(typeof(T), "Flags = 1 OR Flags = 3",
                "Name COLLATE NOCASE");
        }

        public object CurrentlyLoading
        {
            get { return _dataAccess.CurrentlyLoading; }
        }

        public void Delete(object toDel)
        {
            _dataAccess.Delete(toDel);
        }

        /// <summary>
        /// The two transaction methods differ only in the flag they pass to the manager.
        /// </summary>
        public DbTransaction BeginTransaction()
        {
            return _dataAccess.BeginTransaction(false);
        }

        public DbTransaction BeginSyncTransaction()
        {
            return _dataAccess.BeginTransaction(true);
        }

        public string DbId { get { return _dataAccess.DbId; } }

        public string DbName { get { return _dataAccess.DbName; } }

        public long LastTransaction
        {
            get { return _dataAccess.LastTransaction; }
        }

        #endregion

        #region Sync

        /// <summary>
        /// Returns timers last updated by systemId in a transaction numbered above version.
        /// </summary>
        public IEnumerable<TimerData> FindTasksByUpdater(string systemId, long version)
        {
            return _dataAccess.Select<TimerData>(typeof(TimerData), "LastUpdater = :id And LastUpdateTransaction > :trans",
                null, ":id", systemId, ":trans", version);
        }

        public IEnumerable<object> FindByUpdater(Type objType, string systemId, long version)
        {
            return _dataAccess.Select(objType, "LastUpdater = :id And LastUpdateTransaction > :trans",
                null, ":id", systemId, ":trans", version);
        }

        /// <summary>
        /// Matches markers on the item type's short Name, not its full name, and copies the results
        /// into a list.
        /// </summary>
        public IEnumerable<DeleteMarker> FindDeleteMarkers(Type itemType, string systemId, long version)
        {
            List<DeleteMarker> res = new List<DeleteMarker>();
            foreach (DeleteMarker i in _dataAccess.Select(typeof(DeleteMarker), "Type = :type And Deleter = :id And Version > :version",
                                         null, ":type", itemType.Name, ":id", systemId, ":version", version))
            {
                res.Add(i);
            }
            return res;
        }

        public void PrepareSyncDataIfNeeded(object obj)
        {
            _dataAccess.EnsureSyncData(obj);
        }

        //returns all objects which are needed to be created on remote system
        public IList<object> FindNewForSync(Type type)
        {
            List<object> newForSync = new List<object>();

            // The return value of this call is discarded.
            _dataAccess.GetTypeToken(type);

            foreach (object el in _dataAccess.Select(type, "SyncId = \'\' Or SyncId Is Null"))
            {
                newForSync.Add(el);
            }

            return newForSync;
        }

        /// <summary>
        /// Picks the first unused numbered suffix: if yaTimer.db.upgrade.backup.0 already exists,
        /// the copy goes to .1.
        /// </summary>
        void BackupDb(string dbFile)
        {
            int iterator = 0;
            while (File.Exists(dbFile + ".upgrade.backup." + iterator.ToString(CultureInfo.InvariantCulture))) iterator++;
            File.Copy(dbFile, dbFile + ".upgrade.backup." + iterator.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The file is copied before the manager upgrades it in place, so an earlier copy of the
        /// file is kept.
        /// </summary>
        public void Upgrade(string dbFile, object upgradeData)
        {
            BackupDb(dbFile);
            _dataAccess.Upgrade(upgradeData);
        }

        object CheckIfCurrentVersion()
        {
            return _dataAccess.NeedUpgrade();
        }

        /// <summary>
        /// Opens an existing file without upgrading it and returns the upgrade data from
        /// NeedUpgrade, which is null when none is needed, so the caller can decide.
        /// </summary>
        public object OpenSecondary(string dbPath)
        {
            if (!File.Exists(dbPath))
                throw new Exception("Database file doesn't exist");
            _dataAccess.Open(dbPath);
            _dataAccess.ReadDbInfo();
            _path = dbPath;
            return CheckIfCurrentVersion();
        }

        /// <summary>
        /// Refuses to overwrite a file, but creates any missing parent folders first.
        /// </summary>
        public void CreateSecondary(string path, string instanceName)
        {
            string parent = System.IO.Path.GetDirectoryName(path);
            if (!Directory.Exists(parent))
                Directory.CreateDirectory(parent);

            if (File.Exists(path))
                throw new Exception("Can't create database if there is an existing file");
            
            _dataAccess.Open(path);
            _dataAccess.CreateTabels(instanceName);
            _path = path;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Once the manager is closed and set to null, a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_dataAccess != null)
            {
                _dataAccess.Close();
                _dataAccess = null;
            }
        }

        #endregion

        /// <summary>
        /// Throws only when a non-empty ID has no match; a null or empty ID returns null.
        /// </summary>
        public object GetBySyncId(Type type, string value)
        {
            object res;
            if (!TryGetBySyncId(type, value, out res))
                throw new Exception("No object of type \"" + type.FullName + "\" with sync ID \"" + value + "\"");
            return res;
        }
        /// <summary>
        /// A null or empty ID counts as found, with a null object, so that an empty reference is
        /// not treated as a failure. If several rows match, the first one is returned.
        /// </summary>
        public bool TryGetBySyncId(Type objType, string currentId, out object objById)
        {
            if (string.IsNullOrEmpty(currentId))
            {
                objById = null;
                return true;
            }
            var res = _dataAccess.Select(objType, "SyncId = :id", null, ":id", currentId);
            if (res.Count == 0)
            {
                objById = null;
                return false;
            }
            objById = res[0];
            return true;
        }

        public DeleteMarker TryGetDeleteMarker(string syncId)
        {
            var res = _dataAccess.Select(typeof(DeleteMarker), "SyncId = :id", null, ":id", syncId);
            if (res.Count == 0) return null;
            return (DeleteMarker)res[0];
        } 

        /// <summary>
        /// When no marker exists, the out values are set to null and 0.
        /// </summary>
        public bool TryGetDeleteInfo(string syncId, out string deleter, out long deleteVersion)
        {
            DeleteMarker mark = TryGetDeleteMarker(syncId);
            if (mark != null)
            {
                deleter = mark.Deleter;
                deleteVersion = mark.Version;
                return true;
            }
            deleter = null;
            deleteVersion = 0;
            return false;
        }

        /// <summary>
        /// Returns timers whose Order is at or above beginWith, with TimerId breaking ties between
        /// equal Order values.
        /// </summary>
        public IList<TimerData> GetAllTimersForNormalize(int beginWith)
        {
            return _dataAccess.Select<TimerData>(typeof(TimerData), "[Order] >= :p1",
                "[Order],[TimerId]", ":p1", beginWith);
        }

        public string Path
        {
            get { return _path; }
        }

        public IEnumerable<TaskTemplate> FindAllTaskTemplates()
        {
            return _dataAccess.Select<TaskTemplate>(typeof (TaskTemplate), null, "[Name]");
        }

        public void CreateDeleteMarker(string syncId, Type objType)
        {
            _dataAccess.CreateDeleteMarker(objType, syncId);
        }

        public IList<ClientData> FindAllClients()
        {
            return _dataAccess.Select<ClientData>(typeof(ClientData), null, "[Name] COLLATE NOCASE");
        }

        public IList<ProjectData> FindAllProjects()
        {
            return _dataAccess.Select<ProjectData>(typeof(ProjectData), null, "[Name] COLLATE NOCASE");
        }

        /// <summary>
        /// Runs the action in the current transaction if there is one; otherwise it opens its own
        /// and commits it after the action returns. If the action throws, Commit is not reached.
        /// The action is always invoked with null.
        /// </summary>
        public void SurprizeUpdate(Action<object> doAction)
        {
            if (_dataAccess.IsInTransaction)
                doAction(null);
            else
            {
                using (DbTransaction trans = this.BeginTransaction())
                {
                    doAction(null);
                    trans.Commit();
                }
            }
        }
        
        public ClientData FindClientByName(string name)
        {
            var list = _dataAccess.Select(typeof(ClientData), "upper(Name) = upper(:name)", null,
                ":name", name);

            return list.Count == 0 ? null : (ClientData)list[0];
        }

        public ProjectData FindProjectByName(string name)
        {
            var list = _dataAccess.Select(typeof(ProjectData), "upper(Name) = upper(:name)", null,
                ":name", name);

            return list.Count == 0 ? null : (ProjectData)list[0];
        }

        public bool IsInTransaction { get { return _dataAccess.IsInTransaction; } }

        public IList<TaskTemplate> FindTaskTemplates(bool allClients, int? clientId, bool allProjects, int? projectId)
        {
            // Names and values are added as flat pairs, in the form the Select call takes them.
            List<object> parameters = new List<object>();
            if (!allClients)
            {
                parameters.Add(":clientId");
                parameters.Add(clientId);
            }
            if (!allProjects)
            {
                parameters.Add(":projectId");
                parameters.Add(projectId);
            }

            // With both filters on, the where clause becomes "ClientId=:clientId And
            // ProjectId=:projectId"; with both off it is an empty string.
            return _dataAccess.Select<TaskTemplate>(typeof(TaskTemplate),
                (allClients ? "" : "ClientId=:clientId") +
                (!allClients && !allProjects ? " And " : "") +
                (allProjects ? "" : "ProjectId=:projectId"), "Name",
                parameters.ToArray());
        }

        /// <summary>
        /// Timers are checked first, and task templates are queried only when no timer uses the
        /// client.
        /// </summary>
        public bool IsClientInUse(int dbId)
        {
            if (_dataAccess.CreateSelectQuery(typeof(TimerData)).Where("ClientId=:id").Parameters(":id", dbId).Count() > 0)
                return true;
            return _dataAccess.CreateSelectQuery(typeof (TaskTemplate)).Where("ClientId=:id").Parameters(":id", dbId).Count() > 0;
        }

        public bool IsProjectInUse(int dbId)
        {
            if (_dataAccess.CreateSelectQuery(typeof(TimerData)).Where("ProjectId=:id").Parameters(":id", dbId).Count() > 0)
                return true;
            return _dataAccess.CreateSelectQuery(typeof(TaskTemplate)).Where("ProjectId=:id").Parameters(":id", dbId).Count() > 0;
        }

        /// <summary>
        /// Registers the notification with the manager.
        /// </summary>
        public void CallOnCommit(DataAccessManager.Notification notification)
        {
            _dataAccess.NotifyOnCommit(notification);
        }
    }
}
