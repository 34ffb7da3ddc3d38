/*
 * Declares a contract to roll back, clear rollback state, and list old values.
 */
using System.Collections.Generic;

namespace LorriNo.Core.DataAccess
{
    public interface IHasRollback
    {
        void Rollback();
        void ClearRollback();
        IDictionary<string, object> GetOldValues();
    }
}
