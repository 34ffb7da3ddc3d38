/*
 * Pairs a system instance id with a version number; ToString joins them with a comma, e.g. "A,7".
 */
using System;
using LorriNo.Core.Sync;

namespace yaTimerSyncLib.Sync
{
    [Serializable]
    public class KnowlageItem
    {
        private string _instanceId;
        private long _version;

        public string SystemInstanceId
        {
            get { return _instanceId; }
            set { _instanceId = value; }
        }

        public long Version
        {
            get { return _version; }
            set { _version = value; }
        }

        public override string ToString()
        {
            return SystemInstanceId + "," + Version.ToString();
        }
    }
}
