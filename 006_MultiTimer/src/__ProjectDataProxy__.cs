/*
 * Lazily loaded ProjectData: SetObjectData stores the data manager, the object type and the
 * identifier. Until _loaded becomes true, each guarded member passes those three values to the
 * manager's LoadProxy before calling the ProjectData implementation. Since the flag is set only
 * through IDbProxy.IsLoaded, each guarded access keeps calling LoadProxy until that setter runs
 * with true. Calling a guarded member before SetObjectData throws, because _manager is still null.
 */
using System;
using LorriNo.Core.DataAccess;
using LorriNo.Core.IoC;

#region Auto-generated code
#pragma warning disable 0108
namespace MultiTimer
{
	[ServiceProvider(OnlySupport = new[] { typeof(IDbProxy<ProjectData>) })]
	public class __ProjectDataProxy__ : ProjectData, IDbProxy<ProjectData>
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

		public __ProjectDataProxy__(Repository repository): base(repository)
		{}

		public override string ToString()
		{
			if (!_loaded)
				_manager.LoadProxy(this, _objectType, _objectId);
			return base.ToString();
		}

		// ProjectData answers the in-use check only after the stored state has been requested, so
		// the check does not run on the unfilled shell.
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

		// Reads the identifier straight from SetObjectData's argument without loading; an id of 7
		// gives 7. The unboxing cast throws if the id is null or not a boxed int.
		public override int DbId { get { if (!_loaded) return (int)_objectId; return base.DbId; } }
		public override string Name { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.Name; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.Name = value; } }
		public override bool Inactive { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.Inactive; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.Inactive = value; } }
		public override bool External { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.External; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.External = value; } }
		public override string SyncId { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.SyncId; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.SyncId = value; } }
		public override string LastUpdater { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.LastUpdater; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.LastUpdater = value; } }
		public override long LastUpdateTransaction { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.LastUpdateTransaction; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.LastUpdateTransaction = value; } }
		// Subscribing or unsubscribing counts as use and triggers the load before the handler is
		// passed to ProjectData.
		public override event System.ComponentModel.PropertyChangedEventHandler PropertyChanged { add { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.PropertyChanged += value; } remove { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.PropertyChanged -= value; } }
	}
}
#pragma warning restore 0108
#endregion
