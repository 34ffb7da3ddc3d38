/*
 * Converts between a registered local object and a name-keyed bag of values that can be
 * synchronized and compared. FromObject reads each registered property by reflection according to
 * its role: plain values go into the bag, possibly serialized; sync id and updater instance and
 * version go into fields; links are stored as the target's sync id. ToObject writes plain values
 * and sync metadata back into an object, and SetForeignKeys is a separate pass that turns stored
 * sync ids back into local keys or object references. Every direction reads the property list from
 * the DataObjectDefs registry, so the type must have been registered there first. GetDiffrence and
 * ValueEquels compare the value bags of two items.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace yaTimerSyncLib
{
    using LorriNo.Core.DataAccess;
    using LorriNo.Core.Sync;
    using yaTimerSyncLib.Sync;

    [Serializable]
    public class DataObject : ISynchronizableItem
    {

        #region Named Values

        #region Create From Object
        /// <summary>
        /// Registration record for one local type: the item type name and the property mappings in
        /// the order they were registered.
        /// </summary>
        internal class TypeData
        {
            public Type Type;
            public string ItemType;
            public List<PropertyData> Properties = new List<PropertyData>();
        }

        /// <summary>
        /// Mapping for one property. ItemProperty is the key in the value bag, LinkTarget is the
        /// linked local type for link roles, NullKey is what an empty link writes back,
        /// DisplayValueProperty names a sibling property shown in conflicts, and Serializer is an
        /// ISyncSerializer type.
        /// </summary>
        internal class PropertyData
        {
            public PropertyInfo Info;
            public string ItemProperty;
            public SyncRole Role;
            public Type LinkTarget;
            public object NullKey;
            public string DisplayValueProperty;
            public Type Serializer;
        }

        /// <summary>
        /// Caller-supplied finder that returns the local object of the given type with the given
        /// sync id, or null.
        /// </summary>
        public delegate object LookupBySyncId(Type objectType, string syncId);
        /// <summary>
        /// Caller-supplied finder that returns the local object of the given type with the given
        /// local primary key.
        /// </summary>
        public delegate object LookupLocalObject(Type objectType, object localPrimaryKey);

        /// <summary>
        /// The registry entry is found with the type that DataAccessHelper.GetDataObjectType
        /// reports, and the dictionary indexer throws KeyNotFoundException for an unregistered
        /// type. Properties are handled in registration order. A LocalPrimaryKey property is read
        /// but stored nowhere, so the item never carries the installation's own key.
        /// </summary>
        public static DataObject FromObject(object source, DataObjectDefs defs, LookupLocalObject lookup)
        {
            DataObject di = new DataObject();

            
            TypeData objectInfo = defs._registeredTypes[DataAccessHelper.GetDataObjectType(source)];
            
            foreach (PropertyData prop in objectInfo.Properties)
            {
                object value = prop.Info.GetValue(source, null);

                switch (prop.Role)
                {
                    case SyncRole.Property:
                    case SyncRole.OutOnly:
                        if (prop.Serializer != null)
                        {
                            // A new serializer is created for each value. Activator.CreateInstance
                            // needs a public parameterless constructor, and the cast throws if the
                            // type does not implement ISyncSerializer.
                            ISyncSerializer serializer = (ISyncSerializer)Activator.CreateInstance(prop.Serializer);
                            value = serializer.Serialize(value);
                        }
                        di.SetValue(prop.ItemProperty, value);
                        break;
                    case SyncRole.SyncId:
                        // A null or empty sync id stops the whole conversion; no partial item is
                        // returned.
                        if (String.IsNullOrEmpty((string)value))
                            throw new Exception("Missing sync data");
                        di._syncId = (string)value;
                        break;
                    case SyncRole.UpdaterInstance:
                        if (String.IsNullOrEmpty((string)value))
                            throw new Exception("Missing sync data");
                        di.UpdateInstance = (string)value;
                        break;
                    case SyncRole.UpdaterVersion:
                        // Unboxing needs the property to hold exactly a long; an int property
                        // throws InvalidCastException.
                        di.UpdateVersion = (long)value;
                        break;
                    case SyncRole.LocalForeignKey:
                        // Local foreign keys hold a local key; it is translated to the target's
                        // sync id so the item carries no installation-specific key.
                        di.SetValue(prop.ItemProperty, defs.LookupSyncId(lookup, prop.LinkTarget, value));
                        break;
                    case SyncRole.Reference:
                        // References hold the referenced object itself, so only its sync id is
                        // stored.
                        di.SetValue(prop.ItemProperty, defs.GetObjectSyncId(value));
                        break;
                }
                // The display value is stored under the same key as the raw value. The named
                // property must be a public instance property of the registered type, since it is
                // found with GetProperty.
                if (prop.DisplayValueProperty != null)
                {
                    di.SetDisplayValue(prop.ItemProperty, objectInfo.Type.GetProperty(prop.DisplayValueProperty).GetValue(source, null));
                }
            }
            return di;
        }
        #endregion

        #region Set/Get by name
        /// <summary>
        /// Overwrites, so if two registered properties share an item property name, the later one
        /// wins.
        /// </summary>
        void SetValue(string itemProperty, object value)
        {
            _data[itemProperty] = value;
        }
        /// <summary>
        /// Throws KeyNotFoundException for a name that was never set.
        /// </summary>
        public object GetValue(string itemProperty)
        {
            return _data[itemProperty];
        }
        void SetDisplayValue(string itemProperty, object value)
        {
            _displayValues[itemProperty] = value;
        }
        /// <summary>
        /// Returns false for properties that have no registered display property.
        /// </summary>
        public bool TryGetDisplayValue(string itemProperty, out object value)
        {
            return _displayValues.TryGetValue(itemProperty, out value);
        }
        #endregion

        #region To Object
        /// <summary>
        /// Writes values into a specified object using a definition for the object
        /// </summary>
        public void ToObject(object obj, DataObjectDefs defs)
        {
            // Out-only, link and primary-key roles are skipped: out-only values are never written
            // back and links are restored separately by SetForeignKeys.
            TypeData objectInfo = defs._registeredTypes[DataAccessHelper.GetDataObjectType(obj)];
            foreach (PropertyData prop in objectInfo.Properties)
            {
                bool ignoreItem = false;
                object value;
                switch (prop.Role)
                {
                    case SyncRole.Property:
                        value = GetValue(prop.ItemProperty);
                        // The stored value is the string that Serialize produced in FromObject, so
                        // it must be a string or null.
                        if (prop.Serializer != null)
                        {
                            ISyncSerializer serializer = (ISyncSerializer)Activator.CreateInstance(prop.Serializer);
                            value = serializer.Deserialize((string)value);
                        }
                        break;
                    case SyncRole.SyncId:
                        value = _syncId;
                        break;
                    case SyncRole.UpdaterInstance:
                        value = UpdateInstance;
                        break;
                    case SyncRole.UpdaterVersion:
                        value = UpdateVersion;
                        break;
                    case SyncRole.OutOnly:
                    case SyncRole.LocalForeignKey:
                    case SyncRole.LocalPrimaryKey:
                    case SyncRole.Reference:
                        value = null;
                        ignoreItem = true;
                        break;
                    default:
                        // LocalPrimaryKey and unknown roles pass FromObject's switch silently;
                        // here an unlisted role stops the write instead of leaving the property
                        // stale.
                        throw new Exception("Unknown role");
                }

                // Skipped roles leave the object's current property value untouched.
                if (!ignoreItem)
                    prop.Info.SetValue(obj, value, null);
            }
        }

        /// <summary>
        /// Set Proper Foreign Keys according to DataObject values
        /// </summary>
        public void SetForeignKeys(object obj, LookupBySyncId lookup, DataObjectDefs defs)
        {
            // Runs after ToObject and uses the same registry entry. For example, if the item
            // stores "abc" for a customer link and the lookup finds the customer whose
            // LocalPrimaryKey property is 42, the foreign-key property is set to 42.
            TypeData objectInfo = defs._registeredTypes[DataAccessHelper.GetDataObjectType(obj)];

            foreach (PropertyData prop in objectInfo.Properties)
            {
                if (prop.Role == SyncRole.LocalForeignKey)
                {
                    string syncId = (string)GetValue(prop.ItemProperty);
                    // An empty sync id means no link; the local foreign key gets the registered
                    // NullKey, e.g. 0 or -1, rather than null, since the key type may not accept
                    // null.
                    if (string.IsNullOrEmpty(syncId))
                        prop.Info.SetValue(obj, prop.NullKey, null);
                    else
                        prop.Info.SetValue(obj, defs.LookupLocalKey(lookup, prop.LinkTarget, syncId), null);
                }
                else if (prop.Role == SyncRole.Reference)
                {
                    // A Reference gets the lookup's result directly, so a target that is not found
                    // leaves the reference null. The foreign-key branch instead throws through
                    // LookupLocalKey.
                    string syncId = (string)GetValue(prop.ItemProperty);
                    if (string.IsNullOrEmpty(syncId))
                        prop.Info.SetValue(obj, null, null);
                    else
                        prop.Info.SetValue(obj, lookup(prop.LinkTarget, syncId), null);
                }

            }
        }
        #endregion

        #endregion

        #region ISynchronizableItem Members

        /// <summary>
        /// Set only by FromObject; there is no setter.
        /// </summary>
        public string SyncId
        {
            get { return _syncId; }
        }

        public string UpdateInstance
        {
            get
            {
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }

        public long UpdateVersion
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
            }
        }

        #endregion

        /// <summary>
        /// Compares only keys present in both items; a key held by just one side produces no entry,
        /// and the sync id, instance and version are not compared. Two nulls are equal and a null
        /// against a value is a conflict; otherwise the value's own Equals decides, so a boxed int
        /// 5 and a boxed long 5 differ. Display values fall back to the raw values. Passing
        /// anything other than a DataObject throws ArgumentNullException.
        /// </summary>
        public IList<ConflictValue> GetDiffrence(ISynchronizableItem otherItem)
        {
            DataObject d = otherItem as DataObject;
            if (d == null)
                throw new ArgumentNullException();

            List<ConflictValue> ret = new List<ConflictValue>();

            foreach (var kvp in _data)
            {
                object otherValue;
                if (d._data.TryGetValue(kvp.Key, out otherValue))
                {
                    object td, od;
                    if (!this.TryGetDisplayValue(kvp.Key, out td))
                        td = kvp.Value;
                    if (!d.TryGetDisplayValue(kvp.Key, out od))
                        od = otherValue;

                    if (kvp.Value == null)
                    {
                        if (otherValue != null)
                            ret.Add(new ConflictValue
                            {
                            PropertyName = kvp.Key,
                            FirstValue = kvp.Value,
                            SecondValue = otherValue,
                            FirstDisplayValue = td,
                            SecondDisplayValue = od
                            }
                            );
                    }
                    else
                    {
                        if (!kvp.Value.Equals(otherValue))
                            ret.Add(new ConflictValue
                            {
                                PropertyName = kvp.Key,
                                FirstValue = kvp.Value,
                                SecondValue = otherValue,
                                FirstDisplayValue = td,
                                SecondDisplayValue = od
                            }
                            );
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Uses the same rules as GetDiffrence but stops at the first difference. It returns false
        /// rather than throwing for a non-DataObject, and returns true when the items share no
        /// keys.
        /// </summary>
        public bool ValueEquels(ISynchronizableItem otherItem)
        {
            DataObject d = otherItem as DataObject;
            if (d == null)
                return false;

            foreach (var kvp in _data)
            {
                object otherValue;
                if (d._data.TryGetValue(kvp.Key, out otherValue))
                {
                    if (kvp.Value == null)
                    {
                        if (otherValue != null)
                            return false;
                    }
                    else
                    {
                        if (!kvp.Value.Equals(otherValue))
                            return false;
                    }
                }
            }
            return true;
        }

        #region Internal Fields

        /// <summary>
        /// Keyed by item property name. It holds plain values, in serialized form where a
        /// serializer is registered, and links as sync id strings.
        /// </summary>
        Dictionary<string, object> _data = new Dictionary<string, object>();
        /// <summary>
        /// Uses the same keys as _data and is filled only for properties that have a display
        /// property.
        /// </summary>
        Dictionary<string, object> _displayValues = new Dictionary<string, object>();
        string _syncId;
        string _instance;
        long _version;
        #endregion
    }
}
