/*
 * Holds the mapping from local types to DataObject layouts and resolves links in both directions.
 * Registration happens in three steps: StartRegisterType returns an opaque token, RegisterProperty
 * calls add mappings to it, and FinishRegisterType stores it. The type is visible to DataObject
 * only after that last step. RegisterDecoratedType does all three steps from SyncNameAttribute
 * markings. LookupSyncId and LookupLocalKey use caller lookups plus the property registered with
 * the SyncId or LocalPrimaryKey role.
 */
using System;
using System.Collections.Generic;
using LorriNo.Core.Sync;
using System.Reflection;
using LorriNo.Core.DataAccess;

namespace yaTimerSyncLib
{
    public class DataObjectDefs
    {
        #region Named Values

        #region Create From Object
        /// <summary>
        /// Keyed by local type with one entry per type; DataObject reads it directly.
        /// </summary>
        internal Dictionary<Type, DataObject.TypeData> _registeredTypes = new Dictionary<Type, DataObject.TypeData>();

        /// <summary>
        /// The returned token is a TypeData that is not yet in the registry.
        /// </summary>
        public object StartRegisterType(Type objectType, string itemType)
        {
            DataObject.TypeData ret = new DataObject.TypeData();
            ret.Type = objectType;
            ret.ItemType = itemType;

            return ret;
        }


        /// <summary>
        /// The token must come from StartRegisterType, or the cast throws InvalidCastException.
        /// Call order becomes the order in which properties are processed.
        /// </summary>
        public void RegisterProperty(object token, PropertyInfo property, string itemProperty, SyncRole role, Type linkTarget, object nullKey, string displayValueProperty, Type serializer)
        {
            DataObject.PropertyData prop = new DataObject.PropertyData();
            prop.Info = property;
            prop.ItemProperty = itemProperty;
            prop.Role = role;
            prop.LinkTarget = linkTarget;
            prop.NullKey = nullKey;
            prop.DisplayValueProperty = displayValueProperty;
            prop.Serializer = serializer;

            ((DataObject.TypeData)token).Properties.Add(prop);
        }
        public void RegisterProperty(object token, PropertyInfo property, string itemProperty, SyncRole role)
        {
            RegisterProperty(token, property, itemProperty, role, null, null, null, null);
        }
        /// <summary>
        /// Passes a null item property name, which suits roles whose values are not stored in the
        /// bag, such as SyncId, UpdaterInstance, UpdaterVersion and LocalPrimaryKey.
        /// </summary>
        public void RegisterProperty(object token, PropertyInfo property, SyncRole role)
        {
            RegisterProperty(token, property, null, role);
        }
        public void RegisterProperty(object token, PropertyInfo property, string itemProperty)
        {
            RegisterProperty(token, property, itemProperty, SyncRole.Property);
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the type is already registered.
        /// </summary>
        public void FinishRegisterType(object token)
        {
            DataObject.TypeData typeData = (DataObject.TypeData)token;
            _registeredTypes.Add(typeData.Type, typeData);
        }

        public void RegisterDecoratedType(Type objectType, string itemType)
        {
            object token = StartRegisterType(objectType, itemType);

            // Scans public and non-public instance properties; only the first SyncNameAttribute on
            // a property is used, and unmarked properties are ignored.
            foreach (PropertyInfo prop in objectType.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                SyncNameAttribute[] attrs = (SyncNameAttribute[])prop.GetCustomAttributes(typeof(SyncNameAttribute), false);
                if (attrs.Length > 0)
                    RegisterProperty(token, prop, attrs[0].Name, attrs[0].Role, attrs[0].LinkTarget, attrs[0].NullKey, attrs[0].DisplayValueProperty, attrs[0].Serializer);
            }

            FinishRegisterType(token);
        }


        /// <summary>
        /// Returns null when the lookup finds nothing, so an empty link stays null. Otherwise it
        /// returns the first SyncId-role property, for example key 42 → customer → "abc". Unlike
        /// GetObjectSyncId, it does not reject an empty sync id.
        /// </summary>
        public string LookupSyncId(DataObject.LookupLocalObject lookup, Type objectType, object localKey)
        {
            DataObject.TypeData typeData;
            if (!_registeredTypes.TryGetValue(objectType, out typeData))
            {
                throw new Exception("Unregisterd type " + objectType.FullName);
            }

            object obj = lookup(objectType, localKey);
            if (obj == null)
                return null;
            foreach (DataObject.PropertyData prop in typeData.Properties)
            {
                if (prop.Role == SyncRole.SyncId)
                {
                    return (string)prop.Info.GetValue(obj, null);
                }
            }
            throw new Exception(String.Format("Type {0} doesnt have sync-id", objectType.FullName));
        }

        /// <summary>
        /// A null object means no link and yields null. A registered object with a missing or empty
        /// sync id throws.
        /// </summary>
        public string GetObjectSyncId(object obj)
        {
            if (obj == null)
                return null;

            DataObject.TypeData typeData = _registeredTypes[DataAccessHelper.GetDataObjectType(obj)];

            foreach (DataObject.PropertyData prop in typeData.Properties)
            {
                switch (prop.Role)
                {
                    case SyncRole.SyncId:
                        object val = prop.Info.GetValue(obj, null);
                        if (String.IsNullOrEmpty((string)val))
                            throw new Exception("Missing sync data");
                        return (string)val;
                }
            }
            throw new Exception("Missing sync data");
        }

        /// <summary>
        /// Unlike LookupSyncId, a target that is not found throws, naming the type and sync id.
        /// Otherwise it returns the first LocalPrimaryKey-role property value.
        /// </summary>
        public object LookupLocalKey(DataObject.LookupBySyncId lookup, Type objectType, string syncId)
        {
            DataObject.TypeData typeData;
            if (!_registeredTypes.TryGetValue(objectType, out typeData))
            {
                throw new Exception("Unregisterd type " + objectType.FullName);
            }

            object obj = lookup(objectType, syncId);
            if (obj == null)
            {
                throw new Exception(String.Format("No {0} with sync id {1}", objectType.FullName, syncId));
            }
            foreach (DataObject.PropertyData prop in typeData.Properties)
            {
                if (prop.Role == SyncRole.LocalPrimaryKey)
                {
                    return prop.Info.GetValue(obj, null);
                }
            }
            throw new Exception(String.Format("Type {0} doesnt have a primary key", objectType.FullName));
        }
        #endregion

        #endregion

    }
}
