/*
 * Marks a class with its database table name. AutomaticPrimaryKey defaults to true unless it is
 * set.
 */
using System;

namespace LorriNo.Core.DataAccess
{
    public class SavedClassAttribute : Attribute
    {
        public string DbTableName;
        public bool AutomaticPrimaryKey = true;

        public SavedClassAttribute(string dbTableName)
        {
            DbTableName = dbTableName;
        }
	}
}
