/*
 * Declares a settable dictionary of values keyed by property name string.
 */
using System.Collections.Generic;

namespace LorriNo.Core.DataAccess
{
    public interface IHasOriginalValues
    {
        Dictionary<string, object> OriginalValues
        {
            get;
            set;
        }
    }
}
