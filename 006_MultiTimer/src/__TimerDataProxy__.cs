/*
 * Defers the loading of a timer record until its data is first touched, by standing in for a
 * TimerData object. A data manager creates the proxy, then hands it the manager, the object type
 * and the record id through SetObjectData. After that, nearly every overridden member checks the
 * shared _loaded flag and, while it is false, asks the manager to LoadProxy this very instance
 * before it defers to the TimerData implementation. DbId is the exception: it answers from the
 * stored id without loading. The flag changes only through the IDbProxy.IsLoaded setter, so
 * whoever drives the load decides when the guards stop firing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using LorriNo.Core.IoC;
using LorriNo.Core.DataAccess;
using LorriNo.Wpf.Basic;
using LorriNo.Core.ActionInterfaces;

namespace MultiTimer
{
    /// <summary>
    /// The attribute ties this proxy to the IDbProxy&lt;TimerData&gt; service type. It subclasses
    /// TimerData, so code that holds a TimerData reference gets the lazy behaviour without knowing
    /// it is a proxy.
    /// </summary>
    [ServiceProvider(OnlySupport = new[] { typeof(IDbProxy<TimerData>) })]
    public class __TimerDataProxy__ 
        : TimerData, IDbProxy<TimerData>, IDbProxy
    {
        // Defaults to false, so a freshly built proxy counts as unloaded and its first guarded
        // member call goes to the manager. This class never sets it to true itself; only the
        // IsLoaded setter does.
        private bool _loaded;
        // Stays null until SetObjectData runs, so any guarded member used before that call, while
        // _loaded is still false, throws a NullReferenceException.
        private DataAccessManager _manager;
        private Type _objectType;
        // Kept as object because the interface passes it that way. DbId unboxes it as int, so it
        // must hold a boxed int for that getter to work before loading.
        private object _objectId;

        // Must be called before any guarded member is used on an unloaded proxy. It only records
        // the three values and loads nothing, so creating many proxies costs no data access until
        // one is touched.
        void IDbProxy.SetObjectData(DataAccessManager manager, Type objectType, object objectId)
        {
            _manager = manager;
            _objectType = objectType;
            _objectId = objectId;
        }

        // Explicit interface implementation, so the flag is reachable only through an IDbProxy
        // reference. This keeps it off the TimerData surface that bindings and callers see.
        bool IDbProxy.IsLoaded
        {
            get
            {
                return _loaded;
            }
            set
            {
                _loaded = value;
            }
        }

        // Read-only through the interface. SetObjectData is the only place that assigns it.
        Type IDbProxy.ObjectType
        {
            get
            {
                return _objectType;
            }
        }

        // Protected, so no outside class can new it up directly; instances come from a derived
        // type or from reflection-based creation. It passes the five dependencies straight to
        // TimerData and adds no state, leaving the proxy fields unset until SetObjectData.
        protected __TimerDataProxy__(IFactory<TimerActivation> activationFactory, Repository repository, ITaskNotificationsCoordinator notifications, TaskUpdateTimer updates, DomainTechnicalMode technicalMode)
            : base(activationFactory, repository, notifications, updates, technicalMode)
        {
        }


        // Loads before formatting, so even showing the object in a list or the debugger pulls its
        // record from the manager.
        public override string ToString()
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            return base.ToString();
        }
        // Each action method here follows the same order: ensure the data is present, then run the
        // TimerData logic against it. Skipping the guard would let Start act on default field
        // values rather than the stored timer.
        public override void Start()
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            base.Start();
        }
        public override void Stop()
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            base.Stop();
        }
        // The stop time is passed through unchanged. Only the timer's own state is loaded first.
        public override void StopAt(DateTime stopTime)
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            base.StopAt(stopTime);
        }
        // A periodic refresh through this method on an unloaded proxy triggers the load on its
        // first tick. Later ticks skip it once IsLoaded has been set true.
        public override void UpdateTime()
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            base.UpdateTime();
        }
        public override void Reset()
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            base.Reset();
        }
        public override void Preset(TimeSpan setTo, bool setTotal)
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            base.Preset(setTo, setTotal);
        }
        public override void SetTime(TimeSpan totalTime)
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            base.SetTime(totalTime);
        }
        // Saving an unloaded proxy still loads it first, so base.Save works on the full record and
        // not on constructor defaults.
        public override void Save()
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            base.Save();
        }
        // The activation-related methods below are guarded the same way, so the record is present
        // before its activation list is touched.
        public override void DontManageActivations()
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            base.DontManageActivations();
        }
        public override void DropActivations()
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            base.DropActivations();
        }
        public override void LoadActivations()
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            base.LoadActivations();
        }
        // The edit cycle of PrepareToEdit, Rollback, ClearRollback and SaveEdit runs on loaded
        // data. As a result, whatever PrepareToEdit captures reflects the stored values.
        public override void PrepareToEdit()
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            base.PrepareToEdit();
        }
        public override void Rollback()
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            base.Rollback();
        }
        public override void ClearRollback()
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            base.ClearRollback();
        }
        public override void SaveEdit()
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            base.SaveEdit();
        }
        public override void ForceRecalcTimes()
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            base.ForceRecalcTimes();
        }
        public override void RecalcTimes()
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            base.RecalcTimes();
        }
        // Only this proxy is loaded here. The argument is handed to base.Swap as is, so if it is
        // another unloaded proxy, its own overridden members load it as they are touched.
        public override void Swap(TimerData with)
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            base.Swap(with);
        }
        public override void SortActivations()
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            base.SortActivations();
        }
        // Equality loads the record before comparing, so comparing an unloaded proxy, or using it
        // as a key in a lookup, causes data access.
        public override bool Equals(object obj)
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            return base.Equals(obj);
        }
        // Like Equals, this loads first, so the hash reflects whatever base.GetHashCode computes
        // from the loaded state. Putting unloaded proxies into a HashSet or a Dictionary therefore
        // loads every one of them.
        public override int GetHashCode()
        {
            if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
            return base.GetHashCode();
        }
        // The only member that can answer without loading. While unloaded, it returns the id given
        // to SetObjectData; once IsLoaded is true, it returns the value held by TimerData.
        public override int DbId
        {
            get
            {
                // Unboxing cast. For example, if SetObjectData received a boxed 42, this returns
                // 42 with no manager call. If the id was boxed as a long or a string, the cast
                // throws InvalidCastException, and a null id throws NullReferenceException.
                if (!_loaded) return (int)_objectId;
                return base.DbId;
            }
        }
        // Getters and setters alike load first. In every setter the load comes before the write,
        // so the assigned value is the last change made to the object in that call.
        public override string TaskName
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.TaskName;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.TaskName = value;
            }
        }
        // Direction, CountFrom and the related IsUp and IsDown flags further down all go through
        // the same guard. Setting one of them on an unloaded proxy loads the record, then applies
        // the new value.
        public override TimerDirection Direction
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.Direction;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.Direction = value;
            }
        }
        public override TimeSpan CountFrom
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.CountFrom;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.CountFrom = value;
            }
        }
        // The text and time getters from here on are read-only. Reading any of them on an unloaded
        // proxy still loads the whole record first, so a view bound to them loads the timer on
        // first display.
        public override string HoursAndMinutesText
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.HoursAndMinutesText;
            }
        }
        public override string SecondsText
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.SecondsText;
            }
        }
        public override string FullTotalHoursAndMinutesText
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.FullTotalHoursAndMinutesText;
            }
        }
        public override string FullTotalSecondsText
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.FullTotalSecondsText;
            }
        }
        public override string TodaySinceResetHoursAndMinutesText
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.TodaySinceResetHoursAndMinutesText;
            }
        }
        public override string TodaySinceResetSecondsText
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.TodaySinceResetSecondsText;
            }
        }
        // FullTotalTime has no setter here, while TotalTime below accepts one; both load before
        // touching base.
        public override TimeSpan FullTotalTime
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.FullTotalTime;
            }
        }
        public override TimeSpan TotalTime
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.TotalTime;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.TotalTime = value;
            }
        }
        public override TimeSpan TodaySinceReset
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.TodaySinceReset;
            }
        }
        // Brush and Color each load before reading or writing. AllColors below is guarded too,
        // even though it only reads.
        public override SolidColorBrush Brush
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.Brush;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.Brush = value;
            }
        }
        public override string Comment
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.Comment;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.Comment = value;
            }
        }
        public override bool Complete
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.Complete;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.Complete = value;
            }
        }
        // Deleted is guarded like the other fields, so marking an unloaded proxy as deleted still
        // loads it before the flag is written.
        public override bool Deleted
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.Deleted;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.Deleted = value;
            }
        }
        public override bool NotBillable
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.NotBillable;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.NotBillable = value;
            }
        }
        // Running and Stopped are read-only state queries. They load first, so they report the
        // stored timer's state and not a default.
        public override bool Running
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.Running;
            }
        }
        public override bool Stopped
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.Stopped;
            }
        }
        public override IList<ColorHelper> AllColors
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.AllColors;
            }
        }
        public override ColorHelper Color
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.Color;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.Color = value;
            }
        }
        // Returns whatever list TimerData holds after the load. The proxy adds no wrapping, so
        // changes made through the list go straight to the loaded object.
        public override IList<TimerActivation> Activations
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.Activations;
            }
        }
        public override int Order
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.Order;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.Order = value;
            }
        }
        public override bool IsUp
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.IsUp;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.IsUp = value;
            }
        }
        public override bool IsDown
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.IsDown;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.IsDown = value;
            }
        }
        public override double PercentComplete
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.PercentComplete;
            }
        }
        public override string SoundFile
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.SoundFile;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.SoundFile = value;
            }
        }
        // IsNew and IsExisting load before answering, so they describe the record as loaded and
        // not a freshly constructed object.
        public override bool IsNew
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.IsNew;
            }
        }
        public override bool IsExisting
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.IsExisting;
            }
        }
        // The Can* capability getters are all guarded. Querying whether a command is available on
        // an unloaded proxy therefore triggers the load.
        public override bool CanStart
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.CanStart;
            }
        }
        public override bool CanStop
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.CanStop;
            }
        }
        public override bool CanComplete
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.CanComplete;
            }
        }
        public override bool CanUndoComplete
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.CanUndoComplete;
            }
        }
        public override bool CanReset
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.CanReset;
            }
        }
        public override bool CanPreset
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.CanPreset;
            }
        }
        // Client and Project setters load this timer first, then assign. The assigned ClientData
        // or ProjectData objects are passed through untouched.
        public override ClientData Client
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.Client;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.Client = value;
            }
        }
        public override ProjectData Project
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.Project;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.Project = value;
            }
        }
        // ClientName and ProjectName are read-only and guarded like the other computed getters.
        public override string ClientName
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.ClientName;
            }
        }
        public override string ProjectName
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.ProjectName;
            }
        }
        // The rate values, both settable and read-only, go through the same load-then-delegate
        // step. The computed totals below it read only after loading.
        public override double FixedRate
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.FixedRate;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.FixedRate = value;
            }
        }
        public override double HourlyRate
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.HourlyRate;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.HourlyRate = value;
            }
        }
        public override double TotalRate
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.TotalRate;
            }
        }
        public override string TotalRateText
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.TotalRateText;
            }
        }
        public override string TotalRateTextBig
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.TotalRateTextBig;
            }
        }
        public override string TotalRateTextSmall
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.TotalRateTextSmall;
            }
        }
        // CreatedAt and its split date, time and text forms each load independently on first
        // access. Whichever is touched first pays for the load.
        public override DateTime? CreatedAt
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.CreatedAt;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.CreatedAt = value;
            }
        }
        public override DateTime? CreatedAtDate
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.CreatedAtDate;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.CreatedAtDate = value;
            }
        }
        public override string CreatedAtDateText
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.CreatedAtDateText;
            }
        }
        public override TimeSpan? CreatedAtTime
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.CreatedAtTime;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.CreatedAtTime = value;
            }
        }
        public override string CreatedAtTimeText
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.CreatedAtTimeText;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.CreatedAtTimeText = value;
            }
        }
        public override TimeSpan? TimeEstimate
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.TimeEstimate;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.TimeEstimate = value;
            }
        }
        public override TimerActivation CurrentActivation
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.CurrentActivation;
            }
        }
        // The sync and bookkeeping values to the end of the class follow the same
        // load-then-delegate order for both get and set.
        public override int? CentralSourceId
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.CentralSourceId;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.CentralSourceId = value;
            }
        }
        public override string SyncId
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.SyncId;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.SyncId = value;
            }
        }
        public override string LastUpdater
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.LastUpdater;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.LastUpdater = value;
            }
        }
        // The long transaction number is read and written only after loading, so a write is not
        // followed by a load within the same call.
        public override long LastUpdateTransaction
        {
            get
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                return base.LastUpdateTransaction;
            }
            set
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.LastUpdateTransaction = value;
            }
        }

        // Subscribing to or unsubscribing from PropertyChanged loads the record first. Attaching a
        // data binding to an unloaded proxy therefore loads it, and the handler is stored on the
        // TimerData event.
        public override event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.PropertyChanged += value;
            }
            remove
            {
                if (!_loaded) _manager.LoadProxy(this, _objectType, _objectId);
                base.PropertyChanged -= value;
            }
        }
    }
}
