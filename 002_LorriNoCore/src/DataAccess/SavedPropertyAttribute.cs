/*
 * Carries a database field name set by the constructor, plus boolean flags such as Nullable and
 * PrimaryKey. The flags stay false unless set by name where the attribute is applied.
 */
using System;

namespace LorriNo.Core.DataAccess
{
    public class SavedPropertyAttribute : PropertyDataAttribute
    {
        public string DbFieldName;
        public bool Nullable;
        public bool PrimaryKey;
        public bool AutoIncrement;
        public bool SyncId;
        public bool NoSync;
        public bool LastUpdater;
        public bool LastUpdateTransaction;

        public SavedPropertyAttribute(string dbFieldName)
        {
            DbFieldName = dbFieldName;
        }
    }
}
