/*
 * Common base class that SavedList, SavedProperty and SavedReference attributes derive from.
 */
using System;

namespace LorriNo.Core.DataAccess
{
    public class PropertyDataAttribute : Attribute
    {
        public PropertyDataAttribute()
        {
        }
    }
}
