/*
 * Scopes a DataAccessManager transaction. Commit commits and then detaches, so the following
 * Dispose does nothing. Disposing without Commit rolls back instead.
 */
using System;

namespace LorriNo.Core.DataAccess
{
    public class DbTransaction : IDisposable
    {
        private DataAccessManager _owner;

        internal DbTransaction(DataAccessManager owner)
        {
            _owner = owner;
        }

        public void Commit()
        {
            _owner.CommitTransaction();
            _owner = null;
        }

        public void Dispose()
        {
            if (_owner != null)
                _owner.RollbackTransaction();
            _owner = null;
        }
    }
}
