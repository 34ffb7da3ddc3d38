using System;
using LorriNo.Core.DataAccess;
using LorriNo.Core.IoC;

#region Auto-generated code
#pragma warning disable 0108
namespace MultiTimer
{
	[ServiceProvider(OnlySupport = new[] { typeof(IDbProxy<DeleteMarker>) })]
	public class __DeleteMarkerProxy__ : DeleteMarker, IDbProxy<DeleteMarker>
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

		public __DeleteMarkerProxy__()
		{}

		public override string ToString()
		{
			if (!_loaded)
				_manager.LoadProxy(this, _objectType, _objectId);
			return base.ToString();
		}

		// Loading first lets the base comparison run against the fetched state rather than the
		// empty shell.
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

		// Here the identifier is the sync id, returned without loading; a null id yields null,
		// while an id that is not a string makes the cast throw InvalidCastException.
		public override string SyncId { get { if (!_loaded) return (string)_objectId; return base.SyncId; } }
		public override string Type { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.Type; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.Type = value; } }
		public override string Deleter { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.Deleter; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.Deleter = value; } }
		public override long Version { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.Version; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.Version = value; } }
	}
}
#pragma warning restore 0108
#endregion
