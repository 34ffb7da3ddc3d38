/*
 * Lazily loads a persisted TimerActivation: the subclass stands in for a timer activation and
 * fills itself from storage only on first use. SetObjectData records the manager, type and id.
 * After that, every overridden member except DbId checks _loaded and, while it is false, calls
 * LoadProxy on the manager with those three values before handing off to the base member. The
 * _loaded flag is shared by all members and changes only through IsLoaded.
 */
using System;
using System.Linq.Expressions;
using System.ComponentModel;
using LorriNo.Core.DataAccess;
using LorriNo.Core.IoC;
namespace MultiTimer {
[ServiceProvider(OnlySupport = new Type[] { typeof(IDbProxy<global::MultiTimer.TimerActivation>) })]
public class __TimerActivationProxy__ : global::MultiTimer.TimerActivation, IDbProxy<global::MultiTimer.TimerActivation>
{
// Starts false. Only the IsLoaded setter writes it in this class, so members keep calling
// LoadProxy until something sets it true.
private bool _loaded;
private DataAccessManager _manager;
private Type _objectType;
private object _objectId;

// Must run before any member that can load, because while _loaded is false those members
// dereference _manager, which is null until this is called.
void IDbProxy.SetObjectData(DataAccessManager manager, Type objectType, object objectId)
{
_manager = manager;
_objectType = objectType;
_objectId = objectId;
}

bool IDbProxy.IsLoaded
{
get {return _loaded;}
set {_loaded = value;}
}

Type IDbProxy.ObjectType
{
get { return _objectType; }
}

// Passes only the repository to the base class; manager, type and id stay null here and get their
// values from SetObjectData.
protected __TimerActivationProxy__(global::MultiTimer.Repository repository) : base(repository)
{

}

// Loads before base.Save so the save runs on the loaded state, not on the state the constructor
// left.
public override void Save()
{
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
base.Save();
}

public override string ToString()
{
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return base.ToString();
}

// Equality and hashing also load first, so adding an unloaded instance to a hashed collection or
// comparing it already calls LoadProxy.
public override bool Equals(object obj)
{
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return base.Equals(obj);
}

public override int GetHashCode()
{
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return base.GetHashCode();
}

// The only member that never loads; it answers from the stored id. The unboxing cast needs an int:
// a boxed 42 returns 42, but an id boxed as another type, such as long, throws
// InvalidCastException.
public override int DbId { 
get {
if (!_loaded)
{
return (int)_objectId;
}
return  base.DbId;
}
}

// Setters load before assigning too, so the new value is written after the load has run rather
// than before it.
public override System.DateTime StartTime {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.StartTime;
}
set {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
 base.StartTime = value;
}
}

public override System.Nullable<System.DateTime> EndTime {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.EndTime;
}
set {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
 base.EndTime = value;
}
}

public override System.Nullable<System.TimeSpan> Duration {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.Duration;
}
set {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
 base.Duration = value;
}
}

public override global::MultiTimer.TimerActivation.ActivationType Type {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.Type;
}
set {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
 base.Type = value;
}
}

// Read-only properties such as this one still trigger a load, because their base getters may read
// stored state.
public override System.Boolean Reset {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.Reset;
}
}

public override string Comment {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.Comment;
}
set {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
 base.Comment = value;
}
}

public override string CommentText {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.CommentText;
}
set {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
 base.CommentText = value;
}
}

public override System.Windows.Media.ImageSource TypeImage {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.TypeImage;
}
}

public override System.DateTime Date {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.Date;
}
set {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
 base.Date = value;
}
}

public override string StartText {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.StartText;
}
set {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
 base.StartText = value;
}
}

public override string EndText {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.EndText;
}
set {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
 base.EndText = value;
}
}

public override System.Boolean EndTextReadOnly {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.EndTextReadOnly;
}
}

public override string DurationText {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.DurationText;
}
set {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
 base.DurationText = value;
}
}

public override System.Boolean StartTimeReadOnly {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.StartTimeReadOnly;
}
}

public override System.Boolean DurationTextReadOnly {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.DurationTextReadOnly;
}
}

public override System.Boolean Modified {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.Modified;
}
}

public override global::MultiTimer.TimerData  Owner {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.Owner;
}
set {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
 base.Owner = value;
}
}

public override string SyncId {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.SyncId;
}
set {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
 base.SyncId = value;
}
}

public override string LastUpdater {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.LastUpdater;
}
set {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
 base.LastUpdater = value;
}
}

public override long LastUpdateTransaction {
get {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
return  base.LastUpdateTransaction;
}
set {
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
 base.LastUpdateTransaction = value;
}
}


// Adding or removing a PropertyChanged handler also loads first, so subscribing to an unloaded
// instance has the same side effect as reading one of its properties.
public override event PropertyChangedEventHandler PropertyChanged
{
add
{
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
base.PropertyChanged += value;
}
remove
{
if (!_loaded)
{
_manager.LoadProxy(this, _objectType, _objectId);
}
base.PropertyChanged -= value;
}
}

}
}
