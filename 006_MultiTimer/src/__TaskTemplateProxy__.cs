/*
 * Provides a lazily filled TaskTemplate: SetObjectData records a data manager, the object type and
 * the identifier. Until _loaded is true, each guarded getter, setter and event accessor, along
 * with the ToString, Equals and GetHashCode overrides, first passes those three values to the
 * manager's LoadProxy and then runs the TaskTemplate member. DbId is the exception and answers
 * from the identifier alone. SetObjectData must be called before any guarded member, since
 * _manager is null until then. Only the IDbProxy.IsLoaded setter changes _loaded.
 */
using System;
using LorriNo.Core.DataAccess;
using LorriNo.Core.IoC;

#region Auto-generated code
#pragma warning disable 0108
namespace MultiTimer
{
	/// <summary>
	/// Lists IDbProxy&lt;TaskTemplate&gt; as the single type in the attribute's OnlySupport array.
	/// </summary>
	[ServiceProvider(OnlySupport = new[] { typeof(IDbProxy<TaskTemplate>) })]
	public class __TaskTemplateProxy__ : TaskTemplate, IDbProxy<TaskTemplate>
	{
		// This class leaves it at its default false; only the explicit IsLoaded setter writes it.
		bool _loaded;
		DataAccessManager _manager;
		Type _objectType;
		object _objectId;

		// Only stores the three values and neither loads nor touches _loaded; a later call
		// replaces the identifier that DbId reports while unloaded.
		void IDbProxy.SetObjectData(DataAccessManager manager, Type objectType, object objectId)
		{
			_manager = manager;
			_objectType = objectType;
			_objectId = objectId;
		}

		bool IDbProxy.IsLoaded { get { return _loaded; } set { _loaded = value; } }
		Type IDbProxy.ObjectType { get { return _objectType; } }

		// Protected, so outside code cannot construct it with new; the repository goes straight to
		// the TaskTemplate constructor.
		protected __TaskTemplateProxy__(Repository repository): base(repository)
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

		// Loading before hashing means the base hash is never taken on the unfilled object.
		public override int GetHashCode()
		{
			if (!_loaded)
				_manager.LoadProxy(this, _objectType, _objectId);
			return base.GetHashCode();
		}

		// Returns the identifier unboxed without a load, for example 15 after SetObjectData(m, t,
		// 15). A null or non-int id throws, and once loaded the base DbId is used instead.
		public override int DbId { get { if (!_loaded) return (int)_objectId; return base.DbId; } }
		public override string TaskName { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.TaskName; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.TaskName = value; } }
		public override TimerDirection Direction { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.Direction; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.Direction = value; } }
		public override TimeSpan CountFrom { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.CountFrom; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.CountFrom = value; } }
		public override System.Windows.Media.SolidColorBrush Brush { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.Brush; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.Brush = value; } }
		public override string Comment { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.Comment; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.Comment = value; } }
		public override LorriNo.Wpf.Basic.ColorHelper Color { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.Color; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.Color = value; } }
		public override bool IsUp { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.IsUp; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.IsUp = value; } }
		public override bool IsDown { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.IsDown; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.IsDown = value; } }
		public override string SoundFile { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.SoundFile; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.SoundFile = value; } }
		// Reading Client loads only this template. Because __ClientDataProxy__ derives from
		// ClientData, the returned object can be such a proxy, which then loads on its own first
		// use.
		public override ClientData Client { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.Client; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.Client = value; } }
		public override ProjectData Project { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.Project; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.Project = value; } }
		public override bool NotBillable { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.NotBillable; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.NotBillable = value; } }
		public override double FixedRate { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.FixedRate; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.FixedRate = value; } }
		public override double HourlyRate { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.HourlyRate; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.HourlyRate = value; } }
		// TimeEstimate is nullable; after loading, the getter passes through whatever null or
		// value the base property holds.
		public override TimeSpan? TimeEstimate { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.TimeEstimate; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.TimeEstimate = value; } }
		public override bool External { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.External; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.External = value; } }
		public override string SyncId { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.SyncId; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.SyncId = value; } }
		public override string LastUpdater { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.LastUpdater; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.LastUpdater = value; } }
		public override long LastUpdateTransaction { get { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); return base.LastUpdateTransaction; } set { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.LastUpdateTransaction = value; } }
		// Attaching or detaching a PropertyChanged handler also triggers the load before the
		// handler reaches TaskTemplate.
		public override event System.ComponentModel.PropertyChangedEventHandler PropertyChanged { add { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.PropertyChanged += value; } remove { if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId); base.PropertyChanged -= value; } }
	}
}
#pragma warning restore 0108
#endregion
