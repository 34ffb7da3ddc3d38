/*
 * Wraps a ClientData record so its stored values are fetched lazily: the object starts as a shell
 * holding a data manager, a type and an identifier. The guarded members pass those three values to
 * the manager's LoadProxy before running the base ClientData member. SetObjectData must run first,
 * since until then _manager is null and a load call would throw. _loaded changes only through the
 * IDbProxy.IsLoaded setter, so whether loads repeat depends on whoever sets it.
 */
using System;
using LorriNo.Core.DataAccess;
using LorriNo.Core.IoC;

#region Auto-generated code
#pragma warning disable 0108
namespace MultiTimer
{
	/// <summary>
	/// The attribute names IDbProxy&lt;ClientData&gt; as the one type in its OnlySupport array.
	/// </summary>
	[ServiceProvider(OnlySupport = new[] { typeof(IDbProxy<ClientData>) })]
	public class __ClientDataProxy__ : ClientData, IDbProxy<ClientData>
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

		public __ClientDataProxy__(Repository repository): base(repository)
		{}

		public override string ToString()
		{
			if (!_loaded)
				_manager.LoadProxy(this, _objectType, _objectId);
			return base.ToString();
		}

		public override bool IsInUse()
		{
			if (!_loaded)
				_manager.LoadProxy(this, _objectType, _objectId);
			return base.IsInUse();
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

		// Answers from the identifier given to SetObjectData without loading, so reading the id
		// never triggers a fetch; after SetObjectData(m, t, 42) it returns 42. The unboxing cast
		// requires the id to be a boxed int and throws otherwise; once loaded, the base DbId is
		// used.
		public override int DbId { get { if (!_loaded) return (int)_objectId; return base.DbId; } }
		// Setters load before assigning, so the new value is written to the loaded object instead
		// of being written first and followed by a load on the next access.
		public override string Name { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.Name; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.Name = value; } }
		public override bool Inactive { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.Inactive; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.Inactive = value; } }
		public override bool External { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.External; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.External = value; } }
		public override string SyncId { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.SyncId; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.SyncId = value; } }
		public override string LastUpdater { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.LastUpdater; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.LastUpdater = value; } }
		public override long LastUpdateTransaction { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.LastUpdateTransaction; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.LastUpdateTransaction = value; } }
		public override event System.ComponentModel.PropertyChangedEventHandler PropertyChanged { add { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.PropertyChanged += value; } remove { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.PropertyChanged -= value; } }
	}
}
#pragma warning restore 0108
#endregion
