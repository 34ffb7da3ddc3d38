/*
 * A record kept in the DeleteMarkers store that implements IDeleteMarker. Each saved property is a
 * virtual wrapper over a private field. The SavedProperty attribute maps each property to a stored
 * field by name.
 */
using System;
using LorriNo.Core.DataAccess;
using System.Runtime.Serialization.Json;

namespace MultiTimer
{
    /// <summary>
    /// AutomaticPrimaryKey is off and SyncId is marked as the primary key, so each record's key is
    /// whatever SyncId holds on the object.
    /// </summary>
    [LorriNo.Core.DataAccess.SavedClass("DeleteMarkers", AutomaticPrimaryKey = false)]
    public class DeleteMarker : LorriNo.Core.DataAccess.IDeleteMarker
    {
        private string _syncId;
        [SavedProperty("SyncId", PrimaryKey = true)]
        public virtual string SyncId { get { return _syncId; } set { _syncId = value; } }

        private string _type;
        [SavedProperty("Type")]
        public virtual string Type { get { return _type; } set { _type = value; } }

        private string _deleter;
        [SavedProperty("Deleter")]
        public virtual string Deleter { get { return _deleter; } set { _deleter = value; } }

        private long _version;
        [SavedProperty("Version")]
        public virtual long Version { get { return _version; } set { _version = value; } }
    }
}
