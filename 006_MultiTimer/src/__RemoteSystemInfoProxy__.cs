/*
 * Lazy-loading RemoteSystemInfo: SetObjectData supplies a data manager, a type and an identifier.
 * Whenever _loaded is false, the overridden members ask the manager's LoadProxy to fill the object
 * and then delegate to RemoteSystemInfo. SetObjectData has to precede the guarded members, because
 * _manager starts as null.
 */
using System;
using LorriNo.Core.DataAccess;
using LorriNo.Core.IoC;

#region Auto-generated code
#pragma warning disable 0108
namespace MultiTimer
{
	[ServiceProvider(OnlySupport = new[] { typeof(IDbProxy<RemoteSystemInfo>) })]
	public class __RemoteSystemInfoProxy__ : RemoteSystemInfo, IDbProxy<RemoteSystemInfo>
	{
		bool _loaded;
		DataAccessManager _manager;
		Type _objectType;
		object _objectId;

		void IDbProxy.SetObjectData(DataAccessManager manager, Type objectType, object objectId)
		{
			_manager = manager;
			_objectType = objectType;
			_objectId = objectId;
		}

		bool IDbProxy.IsLoaded { get { return _loaded; } set { _loaded = value; } }
		Type IDbProxy.ObjectType { get { return _objectType; } }

		// The constructor is protected, so code outside the class hierarchy cannot create this
		// proxy with a plain new.
		protected __RemoteSystemInfoProxy__()
		{}

		public override string ToString()
		{
			if (!_loaded)
				_manager.LoadProxy(this, _objectType, _objectId);
			return base.ToString();
		}

		public override bool Equals(object obj)
		{
			if (!_loaded)
				_manager.LoadProxy(this, _objectType, _objectId);
			return base.Equals(obj);
		}

		public override int GetHashCode()
		{
			if (!_loaded)
				_manager.LoadProxy(this, _objectType, _objectId);
			return base.GetHashCode();
		}

		// The system id is the stored identifier and is returned without loading; a null id gives
		// null, and a non-string id makes the cast throw.
		public override string SystemId { get { if (!_loaded) return (string)_objectId; return base.SystemId; } }
		public override string SystemType { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.SystemType; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.SystemType = value; } }
		public override string SystemName { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.SystemName; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.SystemName = value; } }
		public override long LastSyncTransaction { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.LastSyncTransaction; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.LastSyncTransaction = value; } }
		// Like the other setters, writing Flags loads first, so the new value is not written ahead
		// of a pending load.
		public override int Flags { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.Flags; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.Flags = value; } }
	}
}
#pragma warning restore 0108
#endregion
