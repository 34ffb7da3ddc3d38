/*
 * Maps attributed classes to SQLite tables, and loads, inserts, updates and deletes their objects
 * through one connection. AddAssembly reflects over saved classes to build cached ClassData, and
 * InitTypesList supplies per-type loaders, savers and comparers that convert between property
 * values and column values. Every write must happen between BeginTransaction and either
 * CommitTransaction or RollbackTransaction, which track added, changed and deleted objects and, on
 * commit, send per-class notifications. An identity map keyed by type and primary key gives each
 * row a single object, hands out lazy proxies for references, and decides whether Save inserts or
 * updates. The nested SelectQuery builds joined SELECT statements and folds repeated rows back
 * into distinct objects.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Data.SQLite;
using LorriNo.Core.ActionInterfaces;
using System.Globalization;
using System.IO;
using LorriNo.Core.Internal;
using LorriNo.Core.IoC;

namespace LorriNo.Core.DataAccess
{
    /// <summary>
    /// Holds the connection, the type mappings, the identity map and the state of the one open
    /// transaction; all members share and change these fields.
    /// </summary>
    [ServiceProvider(ReusePolicy.SaveAndUseExisting)]
    public class DataAccessManager : IObjectNotificationSubscriptionManager
    {
        /// <summary>
        /// Column names of the DbInfo table; ReadDbInfo reads them as "DbInfo.&lt;name&gt;", and
        /// CreateDbInfo and WriteLastTransaction write them.
        /// </summary>
        const string DbInfo_DbId = "DatabaseId";
        const string DbInfo_DbLastTransaction = "LastTransaction";
        const string DbInfo_DbName = "DatabaseName";

        /// <summary>
        /// Maps each supported property type to its column definition, default literal and
        /// conversion delegates; a saved property or key whose type is missing here makes the
        /// lookups throw KeyNotFoundException.
        /// </summary>
        Dictionary<Type, BasicTypeData> _basicTypes;
        /// <summary>
        /// Filled only by AddAssembly; GetClassData, NeedUpgrade and CreateTabels all work from it.
        /// </summary>
        Dictionary<Type, ClassData> _classDataCache = new Dictionary<Type, ClassData>();
        SQLiteConnection _connection;
        /// <summary>
        /// Non-null exactly while a transaction is open; Insert, Update and Delete check it, and
        /// the four tracking lists below are allocated only while it is set.
        /// </summary>
        SQLiteTransaction _currentTransaction = null;
        /// <summary>
        /// One object per type and key: LoadObject, GetObjectOrProxy, FindById and ExistInDatabase
        /// read it, Insert adds to it, and Delete and rollback remove from it.
        /// </summary>
        IdentityMap _identity = new IdentityMap();
        /// <summary>
        /// Set by BeginTransaction; while true, Update leaves LastUpdater and LastUpdateTransaction
        /// as they are.
        /// </summary>
        bool _syncMode = false;
        /// <summary>
        /// The object whose columns are being copied in right now; the load methods set it, reset
        /// it in finally, and it is exposed as CurrentlyLoading.
        /// </summary>
        object _currentlyLoading;
        string _dbId;
        /// <summary>
        /// Counter written to DbInfo.LastTransaction; BeginTransaction raises it by one, so every
        /// stamp written in a transaction carries that transaction's number. Example: read as 41,
        /// the next BeginTransaction makes it 42.
        /// </summary>
        long _transactionNumber;
        string _dbName;
        /// <summary>
        /// The objects touched in the open transaction. Commit turns them into Create, Change and
        /// Delete notifications, and rollback uses them to restore in-memory state. An object both
        /// added and deleted in one transaction produces no notification.
        /// </summary>
        List<object> _currentTransactionAdd;
        List<object> _currentTransactionChange;
        List<object> _currentTransactionDelete;
        List<Notification> _currentTransactionCommitNotifications;
        Container _container;

        #region Constructing and startup

        /// <summary>
        /// Registers the SQLite assemblies with the loader helper, then builds the type table. The
        /// container is also used later to activate user property types, proxies and delete
        /// markers.
        /// </summary>
        public DataAccessManager(Container container)
        {
            AnyCpuLoaderHelper.RegisterDll("System.Data.SQLite");
            AnyCpuLoaderHelper.RegisterDll("SQLite.Interop");
            _container = container;
            // Needs _container set first, because user-defined property types come from it.
            InitTypesList();
        }

        /// <summary>
        /// Each entry gives, in order: the column type text, the default literal used by AddColumn,
        /// the always-nullable flag, the reader-to-value loader, the value-to-column saver, and the
        /// equality comparer used when diffing against original values.
        /// </summary>
        private void InitTypesList()
        {
            _basicTypes = new Dictionary<Type, BasicTypeData>();
            // Non-nullable numbers declare "0" as their default, so a Not Null column of this type
            // can be added to a table that already has rows.
            _basicTypes.Add(typeof(Int32), new BasicTypeData(" Integer ", "0", false, (reader, fullName) => reader.GetDbIntOrZero(fullName), (value, prop) => value, (value1, value2) => (Int32)value1 == (Int32)value2));
            _basicTypes.Add(typeof(Int32?), new BasicTypeData(" Integer ", "NULL", true, (reader, fullName) => reader.GetDbInt(fullName), (value, prop) => value, (value1, value2) => (Int32?)value1 == (Int32?)value2));
            _basicTypes.Add(typeof(Int64), new BasicTypeData(" Integer ", "0", false, (reader, fullName) => reader.GetDbLongOrZero(fullName), (value, prop) => value, (value1, value2) => (Int64)value1 == (Int64)value2));
            _basicTypes.Add(typeof(Int64?), new BasicTypeData(" Integer ", "NULL", true, (reader, fullName) => reader.GetDbLong(fullName), (value, prop) => value, (value1, value2) => (Int64?)value1 == (Int64?)value2));
            // Booleans are stored as integers. The saver writes true as 1 and false as 0, and the
            // loader treats any non-zero value as true, so a stored 2 reads back as true.
            _basicTypes.Add(typeof(Boolean), new BasicTypeData(" Integer ", "0", false, (reader, fullName) => reader.GetDbIntOrZero(fullName) != 0, (value, prop) => (bool)value ? 1 : 0, (value1, value2) => (Boolean)value1 == (Boolean)value2));
            // The nullable form keeps NULL distinct from false in both directions.
            _basicTypes.Add(typeof(Boolean?), new BasicTypeData(" Integer ", "NULL", true, (reader, fullName) => { var tmp = reader.GetDbInt(fullName); return tmp == null ? (Boolean?)null : tmp != 0; }, (value, prop) => value == null ? (Int32?)null : (bool)value ? 1 : 0, (value1, value2) => (Boolean?)value1 == (Boolean?)value2));
            _basicTypes.Add(typeof(Double), new BasicTypeData(" Real ", "0", false, (reader, fullName) => reader.GetDbDoubleOrZero(fullName), (value, prop) => value, (value1, value2) => (Double)value1 == (Double)value2));
            _basicTypes.Add(typeof(Double?), new BasicTypeData(" Real ", "NULL", true, (reader, fullName) => reader.GetDbDouble(fullName), (value, prop) => value, (value1, value2) => (Double?)value1 == (Double?)value2));
            // With empty type text, the column is declared without a type. The saver turns null
            // into "" only for a property that is not nullable; with a null prop, as for query
            // parameters, null passes through.
            _basicTypes.Add(typeof(String), new BasicTypeData(String.Empty, "''", false, (reader, fullName) => reader.GetDbStringOrEmpty(fullName), (value, prop) => (value == null && prop != null && !prop.Nullable) ? String.Empty : value, (value1, value2) => (String)value1 == (String)value2));
            // TimeSpans are stored as their default ToString text; for example, 1 hour 30 minutes
            // is stored as "01:30:00".
            _basicTypes.Add(typeof(TimeSpan), new BasicTypeData(String.Empty, "'00:00:00'", false, (reader, fullName) => reader.GetDbTimeSpanOrZero(fullName), (value, prop) => value.ToString(), (value1, value2) => (TimeSpan)value1 == (TimeSpan)value2));
            _basicTypes.Add(typeof(TimeSpan?), new BasicTypeData(String.Empty, "'00:00:00'", true, (reader, fullName) => reader.GetDbTimeSpan(fullName), (value, prop) => value == null ? null : value.ToString(), (value1, value2) => (TimeSpan?)value1 == (TimeSpan?)value2));
            // DateTimes are stored as round-trip "o" text after StripTimeZone, so the text has no
            // offset and its fractional seconds are all zeros. The default literal is
            // DateTime.MinValue in the same format. The loader takes .Value, so it expects a
            // non-null value in the column.
            _basicTypes.Add(typeof(DateTime), new BasicTypeData(String.Empty, "'" + DateTime.MinValue.ToString("o") + "'", false, (reader, fullName) => reader.GetDbDateTime(fullName).Value, (value, prop) => StripTimeZone((DateTime)value).ToString("o"), (value1, value2) => (DateTime)value1 == (DateTime)value2));
            // The nullable form declares "''" as its default, but AddColumn uses no default for
            // nullable columns.
            _basicTypes.Add(typeof(DateTime?), new BasicTypeData(String.Empty, "''", true, (reader, fullName) => reader.GetDbDateTime(fullName), (value, prop) => value == null ? null : StripTimeZone((DateTime)value).ToString("o"), (value1, value2) => (DateTime?)value1 == (DateTime?)value2));
            
            // Each registered IUserSavedPropertyType adds a text-stored type. Registering two for
            // the same PropertyType, or one for a type already listed above, makes Dictionary.Add
            // throw.
            foreach (var userType in _container.ActivateAll<IUserSavedPropertyType>(new Dictionary<string, object>()))
            {
                var userTypeWrapper = new UserTypeWrapper();
                userTypeWrapper.UserType = userType;
                // The loader goes through the wrapper's Parse of the column text and the saver
                // through ToString; no comparer is given.
                _basicTypes.Add(userType.PropertyType, new BasicTypeData(string.Empty, "''", false, userTypeWrapper.Loader, userTypeWrapper.Saver, null));
            }
        }


        /// <summary>
        /// Rebuilds the value from year down to second, which drops sub-second ticks and leaves
        /// Kind Unspecified, so "o" formatting prints no "Z" or offset. A UTC value and a local
        /// value with the same clock reading therefore save to the same text.
        /// </summary>
        static DateTime StripTimeZone(DateTime dt)
        {
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
        }

        /// <summary>
        /// Only types registered through AddAssembly are known; any other type throws here.
        /// </summary>
        private ClassData GetClassData(Type objectType)
        {
            ClassData ret;
            if (!_classDataCache.TryGetValue(objectType, out ret))
            {
                throw new Exception("Unknown class \"" + objectType.FullName + "\", did you forget the SavedClass attribute?");
            }
            return ret;
        }

        /// <summary>
        /// Registers each type in the assembly that carries exactly one SavedClass attribute;
        /// inherited attributes are not counted. This must run before any load, save or query of
        /// those types. Adding the same type twice throws from the cache's Add.
        /// </summary>
        public void AddAssembly(Assembly asm)
        {
            foreach (var type in asm.GetTypes())
            {
                var attributes = (SavedClassAttribute[])type.GetCustomAttributes(typeof(SavedClassAttribute), false);
                if (attributes.Length > 0)
                {
                    if (attributes.Length > 1)
                    {
                        throw new Exception("More than one SavedClass attribute for class \"" + type.FullName + "\"");
                    }
                    CreateClassDataFor(type, attributes[0]);
                }
            }
        }

        /// <summary>
        /// Builds the mapping for one class from its property attributes. Plain saved properties
        /// become columns, SavedList properties are only recorded for fetch joins, and
        /// SavedReference properties become foreign-key columns. Properties without a PropertyData
        /// attribute are ignored.
        /// </summary>
        private void CreateClassDataFor(Type objectType, SavedClassAttribute classAttr)
        {
            ClassData classData = new ClassData();
            classData.ObjectType = objectType;
            classData.TableName = classAttr.DbTableName;
            classData.AutomaticPrimaryKey = classAttr.AutomaticPrimaryKey;
            // Both public and non-public instance properties are scanned, so mapped properties
            // need not be public.
            foreach (var prop in objectType.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                var attrs = (PropertyDataAttribute[])prop.GetCustomAttributes(typeof(PropertyDataAttribute), false);
                if (attrs.Length == 0)
                {
                    continue;
                }
                if (attrs.Length > 1)
                {
                    throw new Exception("Property with more then one SavedProperty attribute");
                }
                var a = attrs[0] as SavedPropertyAttribute;
                var al = attrs[0] as SavedListAttribute;
                var ar = attrs[0] as SavedReferenceAttribute;
                if (a != null)
                {
                    PropertyData propData = new PropertyData();
                    // A property is nullable if the attribute says so or its type is one of the
                    // always-nullable entries. The lookup also throws for a property type with no
                    // entry in _basicTypes.
                    if (a.Nullable || _basicTypes[prop.PropertyType].AllwaysNullable)
                    {
                        propData.Nullable = true;
                    }
                    propData.AutoIncrement = a.AutoIncrement;
                    propData.PrimaryKey = a.PrimaryKey;
                    propData.FieldName = a.DbFieldName;
                    // FullName, "Table.Field", is the key used when this column is read from a
                    // DbReaderHelper.
                    propData.FullName = classData.TableName + "." + propData.FieldName;
                    propData.Info = prop;
                    classData.Properties.Add(propData);
                    // If several properties are marked PrimaryKey, the last one scanned wins; the
                    // same holds for the sync-id and last-updater roles below.
                    if (propData.PrimaryKey)
                    {
                        classData.PrimaryKey = propData;
                    }
                    if (a.SyncId)
                    {
                        classData.SyncKey = propData;
                    }
                    if (a.LastUpdater)
                    {
                        classData.LastUpdater = propData;
                    }
                    if (a.LastUpdateTransaction)
                    {
                        classData.LastUpdateTransaction = propData;
                    }
                    if (a.NoSync)
                    {
                        // NonSyncFields is used only as a set of field names; a duplicate NoSync
                        // field name makes Add throw.
                        classData.NonSyncFields.Add(propData.FieldName, null);
                    }
                }
                else if (al != null)
                {
                    // Lists are keyed by property name, and that is the name SelectQuery.Fetch
                    // must be given to join a list.
                    classData.Lists.Add(prop.Name, new ListData()
                    {
                        ListItemType = al.ListItemType,
                        OwnerIdField = al.OwnerIdField,
                        ListOrder = al.ListOrder
                    });
                }
                else if (ar != null)
                {
                    ReferenceData refData = new ReferenceData();
                    refData.FieldName = ar.FieldName;
                    refData.FullName = classData.TableName + "." + refData.FieldName;
                    refData.Info = prop;
                    refData.TargetType = prop.PropertyType;
                    // References are keyed by their column name, not the property name, so Fetch
                    // must be given that column name to join a reference.
                    classData.References.Add(refData.FieldName, refData);
                }
                else
                {
                    // Any other PropertyData attribute subtype is rejected.
                    throw new Exception();
                }
            }
            _classDataCache.Add(objectType, classData);
        }

        #endregion

        #region Actual data access

        /// <summary>
        /// Turns the current reader row into the object of objectType through the identity map. It
        /// returns null when the row's key column is null, as happens for an unmatched Left Outer
        /// Join. When the key is already mapped, a loaded object is returned as is without reading
        /// its columns, while an unloaded proxy is filled in place. Otherwise a fresh container
        /// object is filled and added to the map.
        /// </summary>
        public object LoadObject(Type objectType, DbReaderHelper reader)
        {
            ClassData classData = GetClassData(objectType);
            // Created before the null check, so the container builds an instance even for rows
            // that end up returning null.
            object loadedObject = _container.GetObject(objectType);
            if (reader.IsNull(classData.PrimaryKey.FullName))
            {
                return null;
            }
            // The key is read with the loader of the primary key's own property type.
            object objectId = _basicTypes[classData.PrimaryKey.Info.PropertyType].Loader(reader, classData.PrimaryKey.FullName);
            object cached;
            if (_identity.TryGetObject(objectType, objectId, out cached))
            {
                var cachedAsDb = cached as IDbProxy;
                if (cachedAsDb != null && !cachedAsDb.IsLoaded)
                {
                    // The proxy is marked loaded before its properties are set; from here on it,
                    // rather than the new container object, receives the row.
                    cachedAsDb.IsLoaded = true;
                    loadedObject = cached;
                }
                else
                {
                    return cached;
                }
            }
            // Plain columns are loaded first, then references; each call checks and clears
            // _currentlyLoading on its own.
            LoadPropertiesIntoObject(reader, classData, loadedObject);
            LoadReferencesIntoObject(reader, classData, loadedObject);
            // cached is still null only when the identity map had no entry; a proxy that was just
            // filled is already mapped.
            if (cached == null)
            {
                _identity.Add(objectType, objectId, loadedObject);
            }
            return loadedObject;
        }

        /// <summary>
        /// Sets each reference property from its foreign-key column, read with the loader of the
        /// target class's key type. A null key, or an int key below 1, gives a null reference,
        /// matching the -1 that ExtractObjectData writes for a missing int reference; other keys
        /// get the mapped object or a new proxy. Example: a column holding 7 gives the mapped
        /// object or proxy for id 7; a column holding -1 gives null.
        /// </summary>
        private void LoadReferencesIntoObject(DbReaderHelper reader, ClassData classData, object loadedObject)
        {
            // LoadPropertiesIntoObject clears the flag in finally before this runs, so the two
            // sequential calls pass this check; only re-entry while one of them is running throws.
            if (_currentlyLoading != null)
            {
                throw new Exception("Nested call to LoadObject");
            }
            try
            {
                _currentlyLoading = loadedObject;
                foreach (ReferenceData refData in classData.References.Values)
                {
                    var refClassData = GetClassData(refData.TargetType);
                    var objectId = _basicTypes[refClassData.PrimaryKey.Info.PropertyType].Loader(reader, refData.FullName);
                    object val;
                    if (objectId == null ||
                        (
                            ((objectId is int) || (objectId is Int32?))
                            &&
                            (int)objectId < 1
                        )
                        )
                    {
                        val = null;
                    }
                    else
                    {
                        val = GetObjectOrProxy(refData.TargetType, objectId);
                    }

                    refData.Info.SetValue(loadedObject, val, null);
                }
            }
            finally
            {
                _currentlyLoading = null;
            }
        }

        /// <summary>
        /// Copies each saved property from the reader through its type's loader. A setter that
        /// triggers another property or reference load meets the nested-call check and throws.
        /// </summary>
        private void LoadPropertiesIntoObject(DbReaderHelper reader, ClassData classData, object loadedObject)
        {
            if (_currentlyLoading != null)
            {
                throw new Exception("Nested call to LoadObject");
            }
            try
            {
                _currentlyLoading = loadedObject;
                foreach (PropertyData prop in classData.Properties)
                {
                    prop.Info.SetValue(loadedObject, _basicTypes[prop.Info.PropertyType].Loader(reader, prop.FullName), null);
                }
                _currentlyLoading = null;
            }
            finally
            {
                _currentlyLoading = null;
            }
        }

        /// <summary>
        /// If there is already an object for the object return it.
        /// If not create one and create a proxy object for it, so the proxy will be loaded at the object is accessed.
        /// If a new object is created is is saved in the loaded map.
        /// </summary>
        private object GetObjectOrProxy(Type objectType, object objectId)
        {
            object ret;
            if (_identity.TryGetObject(objectType, objectId, out ret))
            {
                return ret;
            }
            ret = CreateProxy(objectType, objectId);
            _identity.Add(objectType, objectId, ret);
            return ret;
        }

        /// <summary>
        /// Gets an IDbProxy&lt;T&gt; for objectType from the container and passes it this manager,
        /// the type and the key via SetObjectData. Int keys below 1 are refused.
        /// </summary>
        private object CreateProxy(Type objectType, object objectId)
        {
            if (objectId is int && (int)objectId < 1)
            {
                throw new Exception();
            }
            var ret = (IDbProxy)_container.GetObject(typeof(IDbProxy<>).MakeGenericType(objectType));
            ret.SetObjectData(this, objectType, objectId);
            return ret;
        }

        /// <summary>
        /// Sets the primary key to one above the table's current maximum unless it already holds a
        /// positive value. The key is read as int, so this applies to int keys. Example: with a
        /// maximum of 41 and a key of 0, the key becomes 42; a key of 5 stays unchanged.
        /// </summary>
        private void AssignPrimaryKey(ClassData classData, object dataObject)
        {
            var prop = classData.PrimaryKey;
            var highest = GetNewHighestValue(classData, prop);
            object currentId = prop.Info.GetValue(dataObject, null);
            if (currentId == null || (int)currentId <= 0)
            {
                prop.Info.SetValue(dataObject, highest, null);
            }
        }

        /// <summary>
        /// Only int and int? properties may be AutoIncrement; any other type throws. A null or zero
        /// value is replaced by the column's maximum plus one. Each such field queries its own
        /// maximum, so two fields on one class count independently.
        /// </summary>
        private void AssignAutoIncrement(ClassData classData, object dataObject)
        {
            foreach (PropertyData prop in classData.Properties)
            {
                if (prop.AutoIncrement)
                {
                    if (prop.Info.PropertyType == typeof(Int32) || prop.Info.PropertyType == typeof(Int32?))
                    {
                        object currentValue = prop.Info.GetValue(dataObject, null);
                        if (currentValue == null || (int)currentValue == 0)
                        {
                            prop.Info.SetValue(dataObject, GetNewHighestValue(classData, prop), null);
                        }
                    }
                    else
                    {
                        throw new Exception("AutoIncrement fields must be int");
                    }
                }
            }
        }

        /// <summary>
        /// Builds column-to-value pairs through each type's saver, leaving the primary key out for
        /// updates. Each reference contributes the referenced object's key; a null reference gives
        /// -1 for an int-keyed target class and null otherwise. The result feeds Insert, Update and
        /// the change diff.
        /// </summary>
        private Dictionary<string, object> ExtractObjectData(ClassData classData, object dataObject, bool includePrimaryKey)
        {
            Dictionary<string, object> fields = new Dictionary<string, object>();
            foreach (PropertyData prop in classData.Properties)
            {
                if (includePrimaryKey || !prop.PrimaryKey)
                {
                    fields.Add(prop.FieldName, _basicTypes[prop.Info.PropertyType].Saver(prop.Info.GetValue(dataObject, null), prop));
                }
            }
            foreach (ReferenceData refData in classData.References.Values)
            {
                object refObj = refData.Info.GetValue(dataObject, null);
                ClassData refClassData = GetClassData(refData.TargetType);
                // Example: Owner null with an int-keyed target class gives -1; Owner set with key
                // 12 gives 12. The referenced key is taken raw, not through a saver.
                fields.Add(refData.FieldName, refObj == null ? refClassData.PrimaryKey.Info.PropertyType == typeof(int) ? (object)-1 : null : refClassData.PrimaryKey.Info.GetValue(refObj, null));
            }
            return fields;
        }
        #endregion

        #region Helper functions

        /// <summary>
        /// Keeps a field when it is missing from original or its value differs. Example: current
        /// {Name:"b", Age:3} and original {Name:"a", Age:3} give {Name:"b"}.
        /// </summary>
        private Dictionary<string, object> GetOnlyChangedFields(Dictionary<string, object> current, Dictionary<string, object> original)
        {
            var ret = new Dictionary<string, object>();
            object originalVal;
            foreach (var field in current)
            {
                if (original.TryGetValue(field.Key, out originalVal))
                {
                    if (!ValuesAreEqual(field.Value, originalVal))
                    {
                        ret.Add(field.Key, field.Value);
                    }
                }
                else
                {
                    ret.Add(field.Key, field.Value);
                }
            }
            return ret;
        }

        /// <summary>
        /// Compares saver outputs. Two nulls are equal, a single null is not, and values of
        /// different runtime types are never equal, so boxed Int32 5 and Int64 5 differ. Otherwise
        /// the comparer registered for the current value's runtime type decides; for a saved date
        /// that is the String comparer, because its saver output is text.
        /// </summary>
        private bool ValuesAreEqual(object currentValue, object originalValue)
        {
            if (currentValue == null && originalValue == null)
            {
                return true;
            }
            if (currentValue == null ^ originalValue == null)
            {
                return false;
            }
            var type = currentValue.GetType();
            if (originalValue.GetType() != type)
            {
                return false;
            }
            return _basicTypes[type].Comparer(originalValue, currentValue);
        }

        /// <summary>
        /// Gives the object, and each object it references directly, a sync id and update stamps
        /// when they are missing, saving each object it changes; Save needs an open transaction.
        /// References of the referenced objects are not visited.
        /// </summary>
        public void EnsureSyncData(object obj)
        {
            ClassData classData = GetClassData(DataAccessHelper.GetDataObjectType(obj));
            if (!HasSyncData(classData, obj))
            {
                AssignNewLocalSyncData(classData, obj);
                Save(obj);
            }
            foreach (var refData in classData.References)
            {
                var refObj = refData.Value.Info.GetValue(obj, null);
                if (refObj != null)
                {
                    ClassData refClassData = GetClassData(DataAccessHelper.GetDataObjectType(refObj));
                    if (!HasSyncData(refClassData, refObj))
                    {
                        AssignNewLocalSyncData(refClassData, refObj);
                        Save(refObj);
                    }
                }
            }
        }

        /// <summary>
        /// token is the ClassData returned by GetTypeToken; any other object makes the cast throw.
        /// </summary>
        public bool ObjectHasSyncData(object token, object dataObject)
        {
            return HasSyncData((ClassData)token, dataObject);
        }

        /// <summary>
        /// Returns false when the class has no SyncId property or the value is null or empty; the
        /// value is read as a string.
        /// </summary>
        private bool HasSyncData(ClassData classData, object dataObject)
        {
            if (classData.SyncKey == null)
            {
                return false;
            }
            var sync = (string)classData.SyncKey.Info.GetValue(dataObject, null);
            return !String.IsNullOrEmpty(sync);
        }

        /// <summary>
        /// Hands out the ClassData as an opaque token for ObjectHasSyncData and
        /// AssignNewLocalSyncData.
        /// </summary>
        public object GetTypeToken(Type type)
        {
            return GetClassData(type);
        }

        /// <summary>
        /// Builds the sync id as "&lt;DbId&gt;:&lt;table&gt;:&lt;key&gt;" with the key formatted
        /// invariantly, and stamps this database and the current transaction number as last
        /// updater. Example: DbId "d1", table "Tasks" and key 7 give "d1:Tasks:7". Requires an int
        /// key and SyncId, LastUpdater and LastUpdateTransaction properties on the class.
        /// </summary>
        public void AssignNewLocalSyncData(object typeToken, object dataObject)
        {
            ClassData classData = (ClassData)typeToken;
            var keyVal = _dbId + ":" + classData.TableName + ":" + ((int)classData.PrimaryKey.Info.GetValue(dataObject, null)).ToString(CultureInfo.InvariantCulture);
            classData.SyncKey.Info.SetValue(dataObject, keyVal, null);
            classData.LastUpdater.Info.SetValue(dataObject, this._dbId, null);
            classData.LastUpdateTransaction.Info.SetValue(dataObject, _transactionNumber, null);
        }

        /// <summary>
        /// Keeps the in-memory object in step with the stamps that UpdateSyncDataInFields puts into
        /// the UPDATE.
        /// </summary>
        void UpdateSyncDataInObject(ClassData classData, object dataObject)
        {
            classData.LastUpdater.Info.SetValue(dataObject, this._dbId, null);
            classData.LastUpdateTransaction.Info.SetValue(dataObject, _transactionNumber, null);
        }


        /// <summary>
        /// Uses indexer assignment, so the stamps are added even when the diff dropped those
        /// fields.
        /// </summary>
        void UpdateSyncDataInFields(ClassData classData, Dictionary<string, object> fields)
        {
            fields[classData.LastUpdater.FieldName] = _dbId;
            fields[classData.LastUpdateTransaction.FieldName] = _transactionNumber;
        }

        /// <summary>
        /// Lazily yields first, then second; CreateTable uses it to join the column definitions of
        /// properties and references.
        /// </summary>
        private IEnumerable<T> ConcatLists<T>(IEnumerable<T> first, IEnumerable<T> second)
        {
            foreach (var item in first)
            {
                yield return item;
            }
            foreach (var item in second)
            {
                yield return item;
            }
        }

        /// <summary>
        /// Lazy: convertion runs only while the result is enumerated, which is when Insert and
        /// Update add their parameters to the command.
        /// </summary>
        private IEnumerable<TResult> ConvertList<TSource, TResult>(IEnumerable<TSource> source, Converter<TSource, TResult> convertion)
        {
            foreach (var item in source)
            {
                yield return convertion(item);
            }
        }

        /// <summary>
        /// Appends the items with seperator between them and none before the first. Example: "a",
        /// "b", "c" with "," give "a,b,c"; an empty source appends nothing.
        /// </summary>
        private void ConcatWithSeperator(StringBuilder result, string seperator, IEnumerable<string> source)
        {
            bool first = true;
            foreach (var item in source)
            {
                if (!first)
                {
                    result.Append(seperator);
                }
                result.Append(item);
                first = false;
            }
        }

        #endregion

        #region IDII — Functions

        /// <summary>
        /// Opens the connection. Connection stays null until this runs, and it must run before any
        /// other data access. Dates use ISO8601 text and strings use UTF-16.
        /// </summary>
        public void Open(string filename)
        {
            SQLiteConnectionStringBuilder connBuilder = new SQLiteConnectionStringBuilder();
            connBuilder.DataSource = filename;
            connBuilder.DateTimeFormat = SQLiteDateFormats.ISO8601;
            connBuilder.UseUTF16Encoding = true;
            string connString = connBuilder.ConnectionString;
            _connection = new SQLiteConnection(connString);
            _connection.Open();
        }

        /// <summary>
        /// With several rows, the last one wins; with none, the fields keep their previous values.
        /// </summary>
        public void ReadDbInfo()
        {
            ///This function reads the dbinfo and sets the dbinfo parameters in this instance.
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = "Select * From DbInfo";
                using (var reader = new DbReaderHelper(cmd.ExecuteReader()))
                {
                    while (reader.Read())
                    {
                        _dbId = reader.GetDbStringOrEmpty("DbInfo." + DbInfo_DbId);
                        _transactionNumber = reader.GetDbLongOrZero("DbInfo." + DbInfo_DbLastTransaction);
                        _dbName = reader.GetDbStringOrEmpty("DbInfo." + DbInfo_DbName);
                    }
                }
            }
        }

        /// <summary>
        /// The columns are declared without types, and LastTransaction starts at 0. This runs on
        /// the open connection and does not itself need _currentTransaction.
        /// </summary>
        public void CreateDbInfo(string name)
        {
            ///This function creates a new DbInfo table and fills it with a randomly made id and the given name
            _dbId = Guid.NewGuid().ToString();
            _dbName = name;
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = "Create Table [" + "DbInfo" + "] ("
                + "[" + DbInfo_DbId + "] Not Null, "
                + "[" + DbInfo_DbLastTransaction + "] Not Null, "
                + "[" + DbInfo_DbName + "] Null)";
                cmd.ExecuteNonQuery();
            }
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = "Insert Into [" + "DbInfo" + "] ("
                + "[" + DbInfo_DbId + "],"
                + "[" + DbInfo_DbLastTransaction + "],"
                + "[" + DbInfo_DbName + "] "
                + ") Values ("
                + ":dbId,"
                + "0,"
                + ":dbName"
                + ")";
                cmd.Parameters.AddWithValue(":dbId", _dbId);
                cmd.Parameters.AddWithValue(":dbName", _dbName);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Selects all objects of the type, with no filter, order or parameters.
        /// </summary>
        public IList<T> Select<T>(Type type)
        {
            return Select<T>(type, null, null, (IDictionary<string, object>)null);
        }

        public IList<object> Select(Type type, string where)
        {
            return Select(type, where, null);
        }

        /// <summary>
        /// where and order are pasted into the SQL text, so values belong in parameters, given as
        /// alternating name and value entries.
        /// </summary>
        public IList<object> Select(Type type, string where, string order, params object[] parameters)
        {
            return Select<object>(type, where, order, parameters);
        }

        public ISelectQuery CreateSelectQuery(Type type)
        {
            return new SelectQuery(this, type);
        }

        /// <summary>
        /// Main overload; the other Select overloads end here and run through a SelectQuery.
        /// </summary>
        public IList<T> Select<T>(Type type, string where, string order, IDictionary<string, object> parameters)
        {
            return CreateSelectQuery(type).Where(where).OrderBy(order).Parameters(parameters).Execute<T>();
        }

        /// <summary>
        /// Turns a flat array of alternating names and values into a dictionary. Example: (":id",
        /// 5, ":name", "x") gives {":id":5, ":name":"x"}. An odd count throws
        /// IndexOutOfRangeException at the last name, and a name that is not a string throws
        /// InvalidCastException.
        /// </summary>
        public IList<T> Select<T>(Type type, string where, string order, params object[] parameters)
        {
            Dictionary<string, object> dic = null;
            if (parameters != null)
            {

                dic = new Dictionary<string, object>();
                for (int i = 0; i < parameters.Length; i += 2)
                {
                    dic.Add((string)parameters[i], parameters[i + 1]);
                }
            }

            return Select<T>(type, where, order, dic);
        }

        /// <summary>
        /// Requires a transaction, does nothing for an object already added in this transaction,
        /// and refuses objects already in the identity map and proxies. It then fills automatic
        /// keys and auto-increment fields before extracting the row. After the INSERT, the object
        /// joins the identity map and the add list, which makes a later Save update it instead.
        /// </summary>
        private void Insert(object dataObject)
        {
            if (_currentTransaction == null)
            {
                throw new Exception("You can only insert new object while in a transaction");
            }
            if (_currentTransactionAdd.Contains(dataObject))
            {
                return;
            }
            if (ExistInDatabase(dataObject))
            {
                throw new Exception("Object already in database");
            }
            if (dataObject is IDbProxy)
            {
                throw new Exception("New objects are not supposed to have proxies");
            }
            Type dataObjectType = DataAccessHelper.GetDataObjectType(dataObject);
            ClassData classData = GetClassData(dataObjectType);
            if (classData.AutomaticPrimaryKey)
            {
                AssignPrimaryKey(classData, dataObject);
            }

            AssignAutoIncrement(classData, dataObject);
            var fields = ExtractObjectData(classData, dataObject, true);
            // The key is taken after AssignPrimaryKey, so the identity entry uses the assigned
            // value.
            object pKey = fields[classData.PrimaryKey.FieldName];
            using (var cmd = _connection.CreateCommand())
            {
                var q = new StringBuilder();
                q.Append("Insert Into [");
                q.Append(classData.TableName);
                q.Append("] (");
                // Columns and values come from two passes over the same unmodified dictionary, so
                // their orders match.
                ConcatWithSeperator(q, ",", ConvertList(fields, o => "[" + o.Key + "]"));
                q.Append(") Values (");
                int i = 0;
                // The counter rises before the null test, so numbering skips nulls: fields A=5,
                // B=null, C="x" give "Values (:p1,null,:p3)" with two parameters.
                ConcatWithSeperator(q, ",", ConvertList(fields, o =>
                {
                    i++;
                    object value = o.Value;
                    if (value == null)
                    {
                        return "null";
                    }
                    string par = ":p" + i.ToString(CultureInfo.InvariantCulture);
                    cmd.Parameters.AddWithValue(par, value);
                    return par;
                }));
                q.Append(")");
                cmd.CommandText = q.ToString();
                cmd.ExecuteNonQuery();
            }
            _identity.Add(dataObjectType, pKey, dataObject);
            _currentTransactionAdd.Add(dataObject);
        }

        /// <summary>
        /// Returns MAX(column)+1, or 1 for an empty table, where MAX gives DBNull. SQLite returns
        /// integers as long, so the value is unboxed as long before the int cast. Example: a
        /// maximum of 41 gives 42.
        /// </summary>
        private int GetNewHighestValue(ClassData classData, PropertyData propertyData)
        {
            using (var cmd = _connection.CreateCommand())
            {
                string tableName = classData.TableName;
                cmd.CommandText = "Select Max([" + propertyData.FieldName + "]) From [" + tableName + "]";
                var val = cmd.ExecuteScalar();
                return val == null || val is DBNull ? 1 : ((int)(long)val + 1);
            }
        }

        /// <summary>
        /// Chooses insert or update only from the identity map, through ExistInDatabase; an object
        /// never loaded or inserted through this manager counts as new.
        /// </summary>
        public void Save(object obj)
        {
            if (ExistInDatabase(obj))
            {
                Update(obj);
            }
            else
            {
                Insert(obj);
            }
        }

        /// <summary>
        /// Writes only the non-key fields, and only the changed ones when the object tracks
        /// original values. Sync stamps are refreshed unless the object has no sync id, sync mode
        /// is on, or only NoSync fields changed. An object inserted in this same transaction stays
        /// on the add list and is not put on the change list.
        /// </summary>
        private void Update(object dataObject)
        {
            if (_currentTransaction == null)
            {
                throw new Exception("You can only update object while in a transaction");
            }
            ClassData classData = GetClassData(DataAccessHelper.GetDataObjectType(dataObject));
            var fields = ExtractObjectData(classData, dataObject, false);
            IHasOriginalValues hasOriginalVals = dataObject as IHasOriginalValues;
            if (hasOriginalVals != null)
            {
                fields = GetOnlyChangedFields(fields, hasOriginalVals.OriginalValues);
            }
            // Example: a class with no NoSync fields and an empty diff still gets its two stamps
            // added, so an UPDATE is written.
            if (HasSyncData(classData, dataObject) && NeedToUpdateSyncData(classData, fields))
            {
                UpdateSyncDataInObject(classData, dataObject);
                UpdateSyncDataInFields(classData, fields);
            }
            // An object whose fields all match their original values has nothing to write.
            if (fields.Count > 0)
            using (SQLiteCommand cmd = _connection.CreateCommand())
            {
                StringBuilder query = new StringBuilder();
                query.Append("Update [");
                query.Append(classData.TableName);
                query.Append("] Set ");
                int i = 0;
                ConcatWithSeperator(query, ",", ConvertList(fields, o =>
                {
                    i++;
                    object value = o.Value;
                    if (value == null)
                    {
                        return "[" + o.Key + "]=null";
                    }
                    string par = ":p" + i.ToString(CultureInfo.InvariantCulture);
                    cmd.Parameters.AddWithValue(par, value);
                    return "[" + o.Key + "]=" + par;
                }));
                query.Append(" Where [");
                query.Append(classData.PrimaryKey.FieldName);
                query.Append("] = :key");
                // The key comes from the object, not from fields, because the key was excluded
                // during extraction.
                cmd.Parameters.AddWithValue(":key", classData.PrimaryKey.Info.GetValue(dataObject, null));
                cmd.CommandText = query.ToString();
                cmd.ExecuteNonQuery();
            }
            if (!_currentTransactionChange.Contains(dataObject) && !_currentTransactionAdd.Contains(dataObject))
            {
                _currentTransactionChange.Add(dataObject);
            }
        }

        /// <summary>
        /// Returns false in sync mode, true when the class has no NoSync fields, and otherwise true
        /// only if some field in the update is not a NoSync field. Example: with NoSync {Order},
        /// {Order} gives false, {Order, Name} gives true, and {} gives false.
        /// </summary>
        private bool NeedToUpdateSyncData(ClassData classData, Dictionary<string, object> fields)
        {
            if (_syncMode)
            {
                return false;
            }
            if (classData.NonSyncFields.Count == 0)
            {
                return true;
            }
            foreach (var field in fields.Keys)
            {
                object dummy;
                if (!classData.NonSyncFields.TryGetValue(field, out dummy))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The open connection, or null before Open and after Close.
        /// </summary>
        public SQLiteConnection Connection
        {
            get { return _connection; }
        }


        /// <summary>
        /// Creates one column per saved property, with its type text, nullability and Primary Key
        /// marker, then one nullable column per reference, typed after the target's key. Example:
        /// "Create Table [T] ([Id]  Integer  Not Null  Primary Key,[Name]  Not Null ,[OwnerId]
        /// Integer  Null )". The reference target classes must be registered.
        /// </summary>
        private void CreateTable(ClassData classData)
        {
            using (var cmd = _connection.CreateCommand())
            {
                var q = new StringBuilder();
                q.Append("Create Table [");
                q.Append(classData.TableName);
                q.Append("] (");
                ConcatWithSeperator(q, ",", ConcatLists<string>(
                    ConvertList(classData.Properties, prop => "[" + prop.FieldName + "] " + _basicTypes[prop.Info.PropertyType].Definitins + (prop.Nullable ? " Null " : " Not Null ") + (prop.PrimaryKey ? " Primary Key" : string.Empty)),
                    ConvertList(classData.References.Values, prop => "[" + prop.FieldName + "] " + _basicTypes[GetClassData(prop.TargetType).PrimaryKey.Info.PropertyType].Definitins + " Null ")
                    )
                );


                q.Append(")");
                cmd.CommandText = q.ToString();
                cmd.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Only one transaction may be open at a time. This raises the transaction number, sets
        /// sync mode and starts new tracking lists; the returned DbTransaction is given this
        /// manager.
        /// </summary>
        public DbTransaction BeginTransaction(bool sync)
        {
            if (_currentTransaction != null)
            {
                throw new Exception("Already inside a transaction");
            }

            _transactionNumber++;
            _syncMode = sync;

            _currentTransaction = _connection.BeginTransaction();
            _currentTransactionAdd = new List<object>();
            _currentTransactionChange = new List<object>();
            _currentTransactionDelete = new List<object>();
            _currentTransactionCommitNotifications = new List<Notification>();
            return new DbTransaction(this);
        }

        /// <summary>
        /// Stores the transaction number in DbInfo inside the still-open SQLite transaction, so it
        /// commits with the data. It then commits and sends notifications: Create, then Change,
        /// then Delete, then the NotifyOnCommit callbacks. _currentTransaction is cleared before
        /// the notifications, so handlers see IsInTransaction as false.
        /// </summary>
        internal void CommitTransaction()
        {
            WriteLastTransaction();

            if (_currentTransaction == null)
            {
                throw new Exception("No current transaction");
            }
            _currentTransaction.Commit();
            _currentTransaction = null;
            foreach (object addedObj in _currentTransactionAdd)
            {
                // An object added and deleted in the same transaction gets no notification at all.
                if (!_currentTransactionDelete.Contains(addedObj))
                {
                    var asRollbackable = addedObj as IHasRollback;
                    if (asRollbackable != null)
                    {
                        asRollbackable.ClearRollback();
                    }
                    SendNotification(ObjectChangedNotificationType.Create, addedObj, null);
                }
            }
            foreach (object changedObj in _currentTransactionChange)
            {
                if (_currentTransactionAdd.Contains(changedObj) || _currentTransactionDelete.Contains(changedObj))
                {
                    continue;
                }

                // Old values come only from IHasRollback objects; other objects send null as the
                // extra info.
                IDictionary<string, object> oldValues = null;
                var asRollbackable = changedObj as IHasRollback;
                if (asRollbackable != null)
                {
                    oldValues = asRollbackable.GetOldValues();
                    asRollbackable.ClearRollback();
                }
                SendNotification(ObjectChangedNotificationType.Change, changedObj, oldValues);
            }
            foreach (object deletedObj in _currentTransactionDelete)
            {
                if (_currentTransactionAdd.Contains(deletedObj))
                {
                    continue;
                }
                var asRollbackable = deletedObj as IHasRollback;
                if (asRollbackable != null)
                {
                    asRollbackable.ClearRollback();
                }
                SendNotification(ObjectChangedNotificationType.Delete, deletedObj, null);
            }
            foreach (var notification in _currentTransactionCommitNotifications)
            {
                notification();
            }

            _currentTransactionAdd = null;
            _currentTransactionChange = null;
            _currentTransactionDelete = null;
            _currentTransactionCommitNotifications = null;
        }

        /// <summary>
        /// Calls each subscriber of the object's own class in turn; subscribers registered on other
        /// classes are not called.
        /// </summary>
        private void SendNotification(ObjectChangedNotificationType notification, object obj, object moreInfo)
        {
            ClassData classData = GetClassData(DataAccessHelper.GetDataObjectType(obj));
            foreach (var subsriber in classData.Subscribers)
            {
                subsriber(notification, obj, moreInfo);
            }
        }

        /// <summary>
        /// Updates every row of DbInfo.
        /// </summary>
        private void WriteLastTransaction()
        {
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = "Update [DbInfo] Set [LastTransaction]=:trans";
                cmd.Parameters.AddWithValue(":trans", _transactionNumber);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Rolls the database back first, so the reloads below read the rows as they were before
        /// the transaction. Added objects leave the identity map. Deleted and changed objects are
        /// restored through IHasRollback or reread from the table, and each gets a Rollback
        /// notification; added objects get none.
        /// </summary>
        internal void RollbackTransaction()
        {
            if (_currentTransaction == null)
            {
                throw new Exception("No current transaction");
            }
            _currentTransaction.Rollback();

            foreach (object addedObj in _currentTransactionAdd)
            {
                Type type = DataAccessHelper.GetDataObjectType(addedObj);
                ClassData classData = GetClassData(type);
                object objectId = classData.PrimaryKey.Info.GetValue(addedObj, null);
                _identity.Remove(type, objectId);
            }
            foreach (object deletedObj in _currentTransactionDelete)
            {
                // An object added in this transaction had no row before it: nothing to restore.
                if (_currentTransactionAdd.Contains(deletedObj))
                {
                    continue;
                }
                Type type = DataAccessHelper.GetDataObjectType(deletedObj);
                ClassData classData = GetClassData(type);
                object objectId = classData.PrimaryKey.Info.GetValue(deletedObj, null);
                var asRollbackable = deletedObj as IHasRollback;
                if (asRollbackable != null)
                {
                    asRollbackable.Rollback();
                }
                else
                {
                    Reload(classData, objectId, deletedObj);
                }
                // Deleted objects go back into the identity map, from which Delete removed them.
                _identity.Add(type, objectId, deletedObj);
                SendNotification(ObjectChangedNotificationType.Rollback, deletedObj, null);
            }
            foreach (object changedObj in _currentTransactionChange)
            {
                Type type = DataAccessHelper.GetDataObjectType(changedObj);
                ClassData classData = GetClassData(type);
                object objectId = classData.PrimaryKey.Info.GetValue(changedObj, null);
                var asRollbackable = changedObj as IHasRollback;
                if (asRollbackable != null)
                {
                    asRollbackable.Rollback();
                }
                else
                {
                    Reload(classData, objectId, changedObj);
                }
                SendNotification(ObjectChangedNotificationType.Rollback, changedObj, null);
            }
            _currentTransaction = null;
            _currentTransactionAdd = null;
            _currentTransactionChange = null;
            _currentTransactionDelete = null;
            _currentTransactionCommitNotifications = null;
        }

        /// <summary>
        /// Re-reads one row by key into an existing object; a missing row throws. Rollback and
        /// LoadProxy use it.
        /// </summary>
        private void Reload(ClassData classData, object ObjectId, object obj)
        {
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = "Select * From [" + classData.TableName + "] Where [" + classData.PrimaryKey.FieldName + "]=:id";
                cmd.Parameters.AddWithValue(":id", ObjectId);
                using (var reader = new DbReaderHelper(cmd.ExecuteReader()))
                {
                    if (!reader.Read())
                    {
                        throw new Exception("Can't find object of type " + classData.ObjectType.Name + " with id " + ObjectId.ToString());
                    }
                    LoadPropertiesIntoObject(reader, classData, obj);
                    LoadReferencesIntoObject(reader, classData, obj);
                }
            }
        }

        /// <summary>
        /// A Not Null column gets its type's default literal, so rows already in the table have a
        /// value; nullable columns get no default. Example: a non-null int "Count" gives "Alter
        /// Table [T] Add Column [Count]  Integer   Not Null  Default 0".
        /// </summary>
        private void AddColumn(ClassData classData, string columnName, Type columnType, bool nullable)
        {
            var defaultVal = nullable ? null : _basicTypes[columnType].DefaultValue ;
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = "Alter Table [" + classData.TableName + "] Add Column [" + columnName + "] " + _basicTypes[columnType].Definitins + " " + (nullable ? " Null " : " Not Null ") + (defaultVal == null ? string.Empty : (" Default " + defaultVal));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs the text as given, with no parameters, inside or outside a transaction.
        /// </summary>
        public void DirectQuery(string query)
        {
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A second call does nothing, because the connection is set to null.
        /// </summary>
        public void Close()
        {
            if (_connection != null)
            {
                _connection.Close();
                _connection = null;
            }
        }

        /// <summary>
        /// Returns the mapped object, which may be a proxy not yet loaded, without querying.
        /// Otherwise it loads the row by key, or returns null when there is none.
        /// </summary>
        public object FindById(Type type, object id)
        {
            object ret;
            if (_identity.TryGetObject(type, id, out ret))
            {
                return ret;
            }
            else
            {
                ClassData classData = GetClassData(type);
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = "Select * From [" + classData.TableName + "] Where [" + classData.PrimaryKey.FieldName + "]=:id";
                    cmd.Parameters.AddWithValue(":id", id);
                    using (var reader = new DbReaderHelper(cmd.ExecuteReader()))
                    {
                        if (!reader.Read())
                        {
                            return null;
                        }
                        else
                        {
                            return LoadObject(type, reader);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Non-null only while a load method is copying columns into that object.
        /// </summary>
        public object CurrentlyLoading { get { return _currentlyLoading; } }

        /// <summary>
        /// Callback type for NotifyOnCommit; these run after the commit's object notifications.
        /// </summary>
        public delegate void Notification();

        #endregion

        #region Implements IDataAccessManager

        /// <summary>
        /// Requires a transaction and refuses objects that report IsInUse. ICustomDelete objects
        /// delete themselves and get no SQL or delete marker here; others lose their row and, if
        /// they carry a sync id, leave a delete marker. Either way, the object leaves the identity
        /// map and is listed for a Delete notification.
        /// </summary>
        public void Delete(object toDel)
        {
            if (_currentTransaction == null)
            {
                throw new Exception("You can only delete objects while in a transaction");
            }
            var asInUsable = toDel as ISupportIsInUse;
            if (asInUsable != null && asInUsable.IsInUse())
            {
                throw new Exception("Object is in use and cannot be deleted");
            }
            Type objType = DataAccessHelper.GetDataObjectType(toDel);
            ClassData classData = GetClassData(objType);
            // The key is read before deleting, so it is available after a custom delete as well.
            var objId = classData.PrimaryKey.Info.GetValue(toDel, null);

            if (toDel is ICustomDelete)
            {
                ((ICustomDelete)toDel).Delete();
            }
            else
            {
                using (SQLiteCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = "Delete From [" + classData.TableName + "] Where [" + classData.PrimaryKey.FieldName + "]=:id";
                    cmd.Parameters.AddWithValue(":id", objId);
                    cmd.ExecuteNonQuery();
                }
                if (HasSyncData(classData, toDel))
                {
                    CreateDeleteMarkerFor(classData, toDel);
                }
            }
            _identity.Remove(objType, objId);
            _currentTransactionDelete.Add(toDel);
        }

        /// <summary>
        /// Passes the sync id read as a string; HasSyncData has already checked that it is set.
        /// </summary>
        void CreateDeleteMarkerFor(ClassData classData, object toDel)
        {
            CreateDeleteMarker(classData.ObjectType, (string)classData.SyncKey.Info.GetValue(toDel, null));
        }

        /// <summary>
        /// Inserts an IDeleteMarker from the container, stamped with this database's id, the
        /// current transaction number and the type's short name. Insert needs an open transaction
        /// and the marker type registered as a saved class.
        /// </summary>
        public void CreateDeleteMarker(Type objType, string syncId)
        {
            var marker = _container.GetObject<IDeleteMarker>();
            marker.SyncId = syncId;
            marker.Deleter = _dbId;
            marker.Version = _transactionNumber;
            marker.Type = objType.Name;
            Insert(marker);
        }

        /// <summary>
        /// Set by ReadDbInfo or CreateDbInfo; null before either runs.
        /// </summary>
        public string DbId
        {
            get { return _dbId; }
        }

        public string DbName
        {
            get { return _dbName; }
        }

        public long LastTransaction
        {
            get { return _transactionNumber; }
        }

        /// <summary>
        /// Answers from the identity map only; no query is run, so a row that was never loaded
        /// counts as absent.
        /// </summary>
        public bool ExistInDatabase(object dataObject)
        {
            Type type = DataAccessHelper.GetDataObjectType(dataObject);
            ClassData classData = GetClassData(type);
            object objectId = classData.PrimaryKey.Info.GetValue(dataObject, null);
            object dummy;
            return _identity.TryGetObject(type, objectId, out dummy);
        }

        public bool IsInTransaction
        {
            get
            {
                return _currentTransaction != null;
            }
        }

        public object NeedUpgrade()
        {
            var upgradeInfo = new UpgradeInfo();
            var tables = new Dictionary<string, object>();
            using (var cmd = Connection.CreateCommand())
            {
                cmd.CommandText = "select name from sqlite_master where type='table'";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tables.Add(reader.GetString(0).ToLowerInvariant(), null);
                    }
                }
            }
            // Table names are lowercased when collected, so this and the table checks below ignore
            // case.
            if (!tables.ContainsKey("dbinfo"))
            {
                upgradeInfo.MissingDbInfo = true;
            }
            foreach (var item in _classDataCache)
            {
                if (!tables.ContainsKey(item.Value.TableName.ToLowerInvariant()))
                {
                    upgradeInfo.MissingTables.Add(item.Value);
                    continue;
                }
                var columns = new Dictionary<string, object>();
                using (var cmd = Connection.CreateCommand())
                {
                    cmd.CommandText = "pragma table_info(" + item.Value.TableName + ")";
                    using (var reader = cmd.ExecuteReader())
                    {
                        int nameOrdinal = reader.GetOrdinal("Name");
                        while (reader.Read())
                        {
                            columns.Add(reader.GetString(nameOrdinal), null);
                        }
                    }
                }
                foreach (PropertyData prop in item.Value.Properties)
                {
                    if (!columns.ContainsKey(prop.FieldName))
                    {
                        upgradeInfo.MissingColumns.Add(new UpgradeColumnInfo(item.Value, prop));
                        // A missing Order column in TimerData also tells Upgrade to fill that
                        // column from TimerId.
                        if (item.Value.TableName.ToLowerInvariant() == "timerdata" && prop.FieldName.ToLowerInvariant() == "order")
                        {
                            upgradeInfo.ResetOrder = true;
                        }
                    }
                }
            }
            if (!upgradeInfo.MissingDbInfo && upgradeInfo.MissingTables.Count <= 0 && upgradeInfo.MissingColumns.Count <= 0)
            {
                return null;
            }
            return upgradeInfo;
        }

        /// <summary>
        /// Applies an UpgradeInfo from NeedUpgrade in one SQLite transaction opened directly on the
        /// connection, so the manager's own transaction tracking stays unset. A DbInfo created here
        /// gets an empty name. Leaving the using block without Commit, as after an exception, rolls
        /// the changes back.
        /// </summary>
        public void Upgrade(object upgradeObj)
        {
            var upgradeInfo = (UpgradeInfo)upgradeObj;
            using (var transaction = _connection.BeginTransaction())
            {
                if (upgradeInfo.MissingDbInfo)
                {
                    CreateDbInfo(string.Empty);
                }
                foreach (ClassData classData in upgradeInfo.MissingTables)
                {
                    CreateTable(classData);
                }
                foreach (UpgradeColumnInfo column in upgradeInfo.MissingColumns)
                {
                    AddColumn(column.ClassData, column.ColumnName, column.ColumnType, column.Nullable);
                }
                if (upgradeInfo.ResetOrder)
                {
                    DirectQuery("Update TimerData Set [Order]=TimerId");
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Creates DbInfo with instanceName and one table per registered class inside one manager
        /// transaction; opening that transaction also raises the transaction counter.
        /// </summary>
        public void CreateTabels(string instanceName)
        {
            using (DbTransaction transaction = BeginTransaction(false))
            {
                CreateDbInfo(instanceName);
                foreach (ClassData classData in _classDataCache.Values)
                {
                    CreateTable(classData);
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Sets IsLoaded first, then copies the row for objectId into the proxy itself; a missing
        /// row throws from Reload.
        /// </summary>
        public void LoadProxy(IDbProxy proxy, Type objectType, object objectId)
        {
            proxy.IsLoaded = true;
            Reload(GetClassData(objectType), objectId, proxy);
        }

        /// <summary>
        /// Queues a callback for after the next commit. The list exists only during a transaction,
        /// so outside one this throws NullReferenceException, and a rollback drops the queued
        /// callbacks.
        /// </summary>
        public void NotifyOnCommit(Notification notification)
        {
            _currentTransactionCommitNotifications.Add(notification);
        }

        /// <summary>
        /// Wraps every subscriber so that calls go through invoker, and remembers the wrapper by
        /// subscriber so removal can find it. Subscribing the same delegate again replaces the
        /// remembered wrapper.
        /// </summary>
        public void AddTypeSubscription(Type type, ObjectChangedNotification subscriber, IInvoker invoker)
        {
            ClassData classData = GetClassData(type);
            ObjectChangedNotification wrapper = (notification, obj, moreInfo) =>
            {
                invoker.Invoke(subscriber, new object[] { notification, obj, moreInfo });
            };
            classData.Subscribers.Add(wrapper);
            if (subscriber != null)
            {
                classData.SubscriberWrappers[subscriber] = wrapper;
            }
        }

        /// <summary>
        /// Removes the wrapper stored for subscriber; when none is stored, it removes a list entry
        /// equal to subscriber itself.
        /// </summary>
        public void RemoveTypeSubscription(Type type, ObjectChangedNotification subscriber)
        {
            ClassData classData = GetClassData(type);
            ObjectChangedNotification wrapper;
            if (subscriber != null && classData.SubscriberWrappers.TryGetValue(subscriber, out wrapper))
            {
                classData.Subscribers.Remove(wrapper);
                classData.SubscriberWrappers.Remove(subscriber);
            }
            else
            {
                classData.Subscribers.Remove(subscriber);
            }
        }


        /// <summary>
        /// Per-class mapping built by CreateClassDataFor. Besides the columns, it holds the sync
        /// roles and the subscriber list used by SendNotification.
        /// </summary>
        class ClassData
        {
            public Type ObjectType;
            public string TableName;
            public bool AutomaticPrimaryKey;
            public List<PropertyData> Properties = new List<PropertyData>();
            public Dictionary<string, ListData> Lists = new Dictionary<string, ListData>();
            public Dictionary<string, ReferenceData> References = new Dictionary<string, ReferenceData>();
            public PropertyData PrimaryKey;
            public PropertyData SyncKey;
            public PropertyData LastUpdater;
            public PropertyData LastUpdateTransaction;
            /// <summary>
            /// Only the keys, the NoSync field names, are used; the values are always null.
            /// </summary>
            public Dictionary<string, object> NonSyncFields = new Dictionary<string, object>();
            public List<ObjectChangedNotification> Subscribers = new List<ObjectChangedNotification>();
            /// <summary>
            /// Maps each original subscriber to the wrapper that was added to Subscribers.
            /// </summary>
            public Dictionary<ObjectChangedNotification, ObjectChangedNotification> SubscriberWrappers = new Dictionary<ObjectChangedNotification, ObjectChangedNotification>();
        }

        /// <summary>
        /// One mapped column; FullName is "Table.Field".
        /// </summary>
        class PropertyData
        {
            public string FullName;
            public string FieldName;
            public PropertyInfo Info;
            public bool Nullable;
            public bool PrimaryKey;
            public bool AutoIncrement;
        }

        /// <summary>
        /// One foreign-key column; TargetType is the property type, which must be a registered
        /// class.
        /// </summary>
        class ReferenceData
        {
            public string FullName;
            public string FieldName;
            public PropertyInfo Info;
            public Type TargetType;
        }

        /// <summary>
        /// Join data for Fetch: the item class, the column in the item table that holds the owner's
        /// key, and optional SQL ordering text.
        /// </summary>
        class ListData
        {
            public Type ListItemType;
            public string OwnerIdField;
            public string ListOrder;
        }

        /// <summary>
        /// Copies from a property what AddColumn needs.
        /// </summary>
        class UpgradeColumnInfo
        {
            public ClassData ClassData;
            public string ColumnName;
            public Type ColumnType;
            public bool Nullable;

            public UpgradeColumnInfo(ClassData classData, PropertyData propertyData)
            {
                this.ClassData = classData;
                this.ColumnName = propertyData.FieldName;
                this.ColumnType = propertyData.Info.PropertyType;
                this.Nullable = propertyData.Nullable;
            }
        }

        /// <summary>
        /// Result of NeedUpgrade, passed back into Upgrade.
        /// </summary>
        class UpgradeInfo
        {
            public List<ClassData> MissingTables = new List<ClassData>();
            public List<UpgradeColumnInfo> MissingColumns = new List<UpgradeColumnInfo>();
            public bool MissingDbInfo = false;
            public bool ResetOrder = false;
        }

        /// <summary>
        /// Adapts an IUserSavedPropertyType to the Loader and Saver delegates: the column is read
        /// as a string and parsed, and saving ignores prop.
        /// </summary>
        class UserTypeWrapper
        {
            public IUserSavedPropertyType UserType;
            public object Loader(DbReaderHelper reader, string fullName)
            {
                return UserType.Parse(reader.GetDbString(fullName));
            }
            public object Saver(object value, PropertyData prop)
            {
                return UserType.ToString(value);
            }
        }

        #region SelectQuery

        /// <summary>
        /// Fluent query builder: the setters store values, and Count and Execute build the SQL.
        /// Fetch names lists or references to join and load in the same statement; a name that
        /// matches neither is ignored.
        /// </summary>
        private class SelectQuery : ISelectQuery
        {
            DataAccessManager _owner;
            Type _type;
            int _limit;
            int _skip;
            string _where;
            string _orderBy;
            IDictionary<string, object> _parameters;
            List<string> _fetch = new List<string>();

            public SelectQuery(DataAccessManager owner, Type type)
            {
                _owner = owner;
                _type = type;
            }
            /// <summary>
            /// Limit and Skip values of zero or less add nothing.
            /// </summary>
            public ISelectQuery Limit(int count)
            {
                _limit = count;
                return this;
            }
            public ISelectQuery Skip(int count)
            {
                _skip = count;
                return this;
            }
            public ISelectQuery Where(string where)
            {
                _where = where;
                return this;
            }
            public ISelectQuery OrderBy(string orderBy)
            {
                _orderBy = orderBy;
                return this;
            }
            /// <summary>
            /// Passing null leaves the query without parameters.
            /// </summary>
            public ISelectQuery Parameters(IDictionary<string, object> parametars)
            {
                _parameters = parametars;
                return this;
            }
            public ISelectQuery Parameters(params object[] nameValuePairs)
            {
                var parameters = new Dictionary<string, object>();
                for (int i = 0; i < nameValuePairs.Length; i += 2)
                    parameters.Add((string)nameValuePairs[i], nameValuePairs[i + 1]);
                return Parameters(parameters);
            }
            public ISelectQuery Fetch(string propertyName)
            {
                _fetch.Add(propertyName);
                return this;
            }

            /// <summary>
            /// Uses the same joins, filter, order and limit as Execute but selects Count(*). With
            /// list fetches, each list item adds a row, so the result counts joined rows.
            /// </summary>
            public int Count()
            {
                ClassData classData = _owner.GetClassData(_type);

                var lists = new List<KeyValuePair<ListData, ClassData>>();
                var refs = new List<KeyValuePair<ReferenceData, ClassData>>();

                foreach (string fetch in _fetch)
                {
                    ListData ld;
                    ReferenceData refData;
                    if (classData.Lists.TryGetValue(fetch, out ld))
                    {
                        lists.Add(new KeyValuePair<ListData, ClassData>(ld, _owner.GetClassData(ld.ListItemType)));
                    }
                    else if (classData.References.TryGetValue(fetch, out refData))
                    {
                        refs.Add(new KeyValuePair<ReferenceData, ClassData>(refData, _owner.GetClassData(refData.TargetType)));
                    }
                }
                using (SQLiteCommand cmd = _owner._connection.CreateCommand())
                {
                    StringBuilder query;
                    query = new StringBuilder();
                    query.Append("Select Count(*) ");
                    BuildFromClause(query, classData, lists, refs);
                    BuildWhereClause(query, classData, lists, refs);
                    BuildOrderByClause(query, classData, lists, refs);
                    BuildSelectPreFieldsClause(query, classData, lists, refs);
                    cmd.CommandText = query.ToString();
                    if (_parameters != null)
                    {
                        foreach (var item in _parameters)
                        {
                            // Parameter values pass through the saver of their runtime type with
                            // no property, so true becomes 1 and a DateTime becomes its "o" text.
                            // Null becomes DBNull, and a value of an unregistered type throws
                            // KeyNotFoundException.
                            object value = item.Value == null ? DBNull.Value : _owner._basicTypes[item.Value.GetType()].Saver(item.Value, null);
                            cmd.Parameters.AddWithValue(item.Key, value);
                        }
                    }
                    int count = Convert.ToInt32(cmd.ExecuteScalar());

                    return count;
                }
            }

            /// <summary>
            /// Builds "Select … From … Where … Order By … Limit … Offset", binds the parameters and
            /// folds rows into distinct main objects. Each row loads the fetched references first,
            /// so the main object's reference properties then resolve to them through the identity
            /// map; it then loads the main object, then the fetched list items.
            /// </summary>
            public IList<T> Execute<T>()
            {
                List<T> retList = new List<T>();
                ClassData classData = _owner.GetClassData(_type);

                var lists = new List<KeyValuePair<ListData, ClassData>>();
                var refs = new List<KeyValuePair<ReferenceData, ClassData>>();

                foreach (string fetch in _fetch)
                {
                    ListData ld;
                    ReferenceData refData;
                    if (classData.Lists.TryGetValue(fetch, out ld))
                    {
                        lists.Add(new KeyValuePair<ListData, ClassData>(ld, _owner.GetClassData(ld.ListItemType)));
                    }
                    else if (classData.References.TryGetValue(fetch, out refData))
                    {
                        refs.Add(new KeyValuePair<ReferenceData, ClassData>(refData, _owner.GetClassData(refData.TargetType)));
                    }
                }

                using (SQLiteCommand cmd = _owner._connection.CreateCommand())
                {
                    StringBuilder query;
                    query = new StringBuilder();
                    query.Append("Select ");
                    BuildSelectPropertyList(query, classData, lists, refs);
                    BuildFromClause(query, classData, lists, refs);
                    BuildWhereClause(query, classData, lists, refs);
                    BuildOrderByClause(query, classData, lists, refs);
                    BuildSelectPreFieldsClause(query, classData, lists, refs);
                    cmd.CommandText = query.ToString();
                    if (_parameters != null)
                    {
                        foreach (var item in _parameters)
                        {
                            object value = item.Value == null ? DBNull.Value : _owner._basicTypes[item.Value.GetType()].Saver(item.Value, null);
                            cmd.Parameters.AddWithValue(item.Key, value);
                        }
                    }
                    object currentMain = null;
                    using (DbReaderHelper reader = new DbReaderHelper(cmd.ExecuteReader()))
                    {
                        while (reader.Read())
                        {
                            var newRefs = new object[refs.Count];
                            for (int i = 0; i < newRefs.Length; i++)
                            {
                                newRefs[i] = _owner.LoadObject(refs[i].Key.TargetType, reader);
                            }
                            var newMain = _owner.LoadObject(_type, reader);
                            var newLists = new object[lists.Count];
                            for (int i = 0; i < newLists.Length; i++)
                            {
                                newLists[i] = _owner.LoadObject(lists[i].Key.ListItemType, reader);
                            }
                            // A list fetch repeats the main row once per item. LoadObject returns
                            // the same mapped instance, and ordering by the main key keeps those
                            // rows adjacent, so only the first is added. Example: main 1 with
                            // items a and b, and main 2 with none, give rows (1,a), (1,b),
                            // (2,null) and the result [1,2].
                            if (newMain != currentMain && newMain != null)
                            {
                                retList.Add((T)newMain);
                            }
                            currentMain = newMain;
                        }
                    }
                }
                return retList;
            }

            /// <summary>
            /// Appended after Order By, because SQLite expects Limit and then Offset at the end of
            /// the statement. A limit or skip of zero or less adds nothing, and a skip alone takes
            /// Limit -1, no limit, since SQLite allows Offset only after a Limit.
            /// </summary>
            private void BuildSelectPreFieldsClause(StringBuilder sql, ClassData classData, List<KeyValuePair<ListData, ClassData>> fetchLists, List<KeyValuePair< ReferenceData,ClassData>> fetchRefs)
            {
                if (_limit > 0)
                {
                    sql.Append(string.Format("Limit {0} ", _limit.ToString(CultureInfo.InvariantCulture)));
                }
                if (_skip > 0)
                {
                    if (_limit <= 0)
                    {
                        sql.Append("Limit -1 ");
                    }
                    sql.Append(string.Format("Offset {0} ", _skip.ToString(CultureInfo.InvariantCulture)));
                }
               

            }

            /// <summary>
            /// Selects "[Main].*", then each list table, then each reference table, and drops the
            /// final comma. Example: "Select [Task].*,[Item].* ".
            /// </summary>
            private void BuildSelectPropertyList(StringBuilder sql, ClassData classData, List<KeyValuePair<ListData, ClassData>> fetchLists, List<KeyValuePair<ReferenceData,ClassData>> fetchRefs)
            {
                BuildSelectPropertiesListForClass(sql, classData);
                foreach (var item in fetchLists)
                {
                    BuildSelectPropertiesListForClass(sql, item.Value);
                }
                foreach (var item in fetchRefs)
                {
                    BuildSelectPropertiesListForClass(sql, item.Value);
                }
                sql.Length -= 1;
                sql.Append(" ");
            }

            private void BuildSelectPropertiesListForClass(StringBuilder sql, ClassData classData)
            {
                sql.Append("[" + classData.TableName + "].*,");
            }

            /// <summary>
            /// Left Outer Joins keep main rows that have no match. Lists join where the item's
            /// owner column equals the main key; references join where the main table's column
            /// equals the target key.
            /// </summary>
            private void BuildFromClause(StringBuilder sql, ClassData classData, List<KeyValuePair<ListData, ClassData>> fetchLists, List<KeyValuePair<ReferenceData,ClassData>> fetchRefs)
            {
                sql.Append("From [" + classData.TableName + "] ");
                foreach (var item in fetchLists)
                {
                    sql.Append("Left Outer Join [" + item.Value.TableName +
                        "] On [" + classData.TableName + "].[" + classData.PrimaryKey.FieldName +
                        "] = [" + item.Value.TableName + "].[" + item.Key.OwnerIdField + "] ");
                }
                foreach (var item in fetchRefs)
                {
                    sql.Append("Left Outer Join [" + item.Value.TableName +
                        "] On [" + classData.TableName + "].[" + item.Key.FieldName +
                        "] = [" + item.Value.TableName + "].[" + item.Value.PrimaryKey.FieldName + "] ");
                }
            }

            /// <summary>
            /// A blank or whitespace-only filter adds no Where clause; other text is inserted as
            /// is.
            /// </summary>
            private void BuildWhereClause(StringBuilder sql, ClassData classData, List<KeyValuePair<ListData, ClassData>> fetchLists, List<KeyValuePair<ReferenceData,ClassData>> fetchRefs)
            {
                if (_where != null && _where.Trim().Length > 0)
                {
                    sql.Append("Where ");
                    sql.Append(_where);
                    sql.Append(" ");
                }
            }

            /// <summary>
            /// When lists are fetched, the main key, then each list's own order and key, are
            /// appended after the caller's order. Example: orderBy "Name" and one list with
            /// ListOrder "[Item].[Pos]" give "Order By Name,[Task].[Id],[Item].[Pos],[Item].[Id] ".
            /// </summary>
            private void BuildOrderByClause(StringBuilder sql, ClassData classData, List<KeyValuePair<ListData, ClassData>> fetchLists, List<KeyValuePair<ReferenceData,ClassData>> fetchRefs)
            {
                if ((_orderBy != null && _orderBy.Trim().Length > 0) || fetchLists.Count > 0)
                {
                    sql.Append("Order By ");
                    if (_orderBy != null && _orderBy.Trim().Length > 0)
                    {
                        sql.Append(_orderBy);
                        if (fetchLists.Count > 0)
                            sql.Append(",");
                    }
                    if (fetchLists.Count > 0)
                    {
                        sql.Append("[" + classData.TableName + "].[" + classData.PrimaryKey.FieldName + "],");
                        foreach (var item in fetchLists)
                        {
                            if (item.Key.ListOrder != null)
                            {
                                sql.Append(item.Key.ListOrder);
                                sql.Append(",");
                            }
                            sql.Append("[" + item.Value.TableName + "].[" + item.Value.PrimaryKey.FieldName + "],");
                        }
                        // Drops the trailing comma after the last key.
                        sql.Length -= 1;
                    }
                    sql.Append(" ");
                }
            }
        }
        #endregion

        #endregion

        #region IDataAccessManager Specific

        

        /// <summary>
        /// Definitins goes into both the Create Table and Alter Table text, DefaultValue only into
        /// Alter Table, and AllwaysNullable forces PropertyData.Nullable.
        /// </summary>
        class BasicTypeData
        {
            public Loader Loader;
            public Saver Saver;
            public String Definitins;
            public bool AllwaysNullable;
            public String DefaultValue;
            public EqualComparer Comparer;

            public BasicTypeData(string definition, string defaultValue, bool alwaysNullable, Loader loader, Saver saver, EqualComparer comparer)
            {
                Definitins = definition;
                DefaultValue = defaultValue;
                AllwaysNullable = alwaysNullable;
                this.Loader = loader;
                this.Saver = saver;
                this.Comparer = comparer;
            }
        }

        /// <summary>
        /// ValuesAreEqual calls it with the original value first and the current value second.
        /// </summary>
        delegate bool EqualComparer(object value1, object value2);
        delegate object Loader(DbReaderHelper reader, string fullName);
        /// <summary>
        /// prop is null when the saver converts query parameters.
        /// </summary>
        delegate object Saver(object value, PropertyData prop);
        #endregion
    }
}
