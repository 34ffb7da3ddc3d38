/*
 * Declares a property-type converter that turns values into strings and parses strings back into
 * values.
 */
using System;

namespace LorriNo.Core.DataAccess
{
    public interface IUserSavedPropertyType
    {
        Type PropertyType { get; }
        string ToString(object value);
        object Parse(string value);
    }
}
