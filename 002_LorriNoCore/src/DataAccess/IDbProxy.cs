using System;

namespace LorriNo.Core.DataAccess
{
	public interface IDbProxy
	{
        bool IsLoaded
        {
            get;
            set;
        }

        Type ObjectType
        {
            get;
        }

        /// <summary>
        /// Gives the proxy the manager, type and id needed to load on first use.
        /// </summary>
        void SetObjectData(DataAccessManager manager, Type objectType, object objectId); 
	}

    /// <summary>
    /// The container key under which the lazy-load proxy of T is registered.
    /// </summary>
    public interface IDbProxy<T> : IDbProxy
    {
    }
}
