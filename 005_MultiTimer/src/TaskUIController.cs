/*
 * Keeps the main window's view of tasks in line with the repository and with task notifications,
 * and runs the task commands. The constructor loads the active tasks, then subscribes so that
 * create, edit, complete and delete events re-place a task in the ordered active list and start
 * and stop events update the running list. Any change to the order goes through Renumber, which
 * saves the new Order values in a repository transaction and then rebuilds the groups. Groups
 * exist only after GetGroups has chosen a grouping; from then on every list change runs
 * RefreshGroups on the same group collection, and OpenGroups carries which groups are open across
 * regroupings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using LorriNo.Core.ActionInterfaces;
using LorriNo.Core.IoC;
using LorriNo.Wpf.UIInterfaces;

namespace MultiTimer
{
    /// <summary>
    /// What the main window does with tasks: the list of active tasks in their order, the running
    /// ones, grouping, and the task commands. One instance serves the whole program.
    /// </summary>
    [ServiceProvider(ReusePolicy.SaveAndUseExisting)]
    public class TaskUIController : INotifyPropertyChanged
    {
        /// <summary>
        /// A way to group the task list: by the TimerData property GroupField; ObjectType is the
        /// type of that property's objects, whose DbId keys the group, or null for colours.
        /// </summary>
        public class TaskGroupDescription
        {
            public string Name { get; set; }
            public string GroupField { get; set; }
            public Type ObjectType { get; set; }
        }

        public enum DisplayMode
        {
            Daily,
            AllTime
        }

        /// <summary>
        /// One group of the task list; Key is null, a ColorHelper or a DbId.
        /// </summary>
        public class TaskGroup : INotifyPropertyChanged
        {
            private bool _isOpen;

            public string Name { get; set; }
            public object Key { get; set; }
            public ObservableCollection<TimerData> Tasks { get; private set; }
            public event PropertyChangedEventHandler PropertyChanged;

            public bool IsOpen
            {
                get { return _isOpen; }
                set
                {
                    _isOpen = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("IsOpen"));
                }
            }

            public TaskGroup()
            {
                Tasks = new ObservableCollection<TimerData>();
            }
        }

        private readonly Repository _repository;
        private readonly ITaskNotifications _notifications;
        private readonly IFactory<IObjectEditor<TimerData>> _editorFactory;
        private readonly IFactory<SelectReport> _selectReportFactory;
        /// <summary>
        /// Kept in ascending Order; ActiveTasks hands out this instance itself, so a bound view
        /// sees each insert, removal and move as it happens.
        /// </summary>
        private readonly ObservableCollection<TimerData> _activeTasks = new ObservableCollection<TimerData>();
        private readonly ObservableCollection<TimerData> _runningTasks = new ObservableCollection<TimerData>();
        /// <summary>
        /// Filled by RefreshGroups and returned by GetGroups; it is emptied, never replaced, so a
        /// view bound to it stays attached across regroupings.
        /// </summary>
        private readonly ObservableCollection<TaskGroup> _groups = new ObservableCollection<TaskGroup>();
        private readonly List<TaskGroupDescription> _groupingOptions = new List<TaskGroupDescription>
        {
            new TaskGroupDescription { Name = "Color", GroupField = "Color" },
            new TaskGroupDescription { Name = "Client", GroupField = "Client", ObjectType = typeof(ClientData) },
            new TaskGroupDescription { Name = "Project", GroupField = "Project", ObjectType = typeof(ProjectData) }
        };
        private TaskGroupDescription _currentGrouping;
        /// <summary>
        /// Keys of the groups that were open; a group created later starts open when its key is in
        /// this list.
        /// </summary>
        private IList<object> _openGroups = new List<object>();
        private DisplayMode _displayMode = DisplayMode.AllTime;

        protected TaskUIController(Repository repository, ITaskNotifications notifications,
            IFactory<IObjectEditor<TimerData>> editorFactory, IFactory<SelectReport> selectReportFactory)
        {
            _repository = repository;
            _notifications = notifications;
            _editorFactory = editorFactory;
            _selectReportFactory = selectReportFactory;

            // Loading runs before the handlers are attached, so the lists are complete before any
            // event can arrive.
            LoadTasks();

            notifications.TaskCreated += TaskChanged;
            notifications.TaskEdited += TaskChanged;
            notifications.TaskCompleted += TaskChanged;
            notifications.TaskDeleted += TaskChanged;
            notifications.TaskStarted += TaskRunningChanged;
            notifications.TaskStopped += TaskRunningChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IList<TimerData> ActiveTasks
        {
            get { return _activeTasks; }
        }

        public IList<TimerData> RunningTasks
        {
            get { return _runningTasks; }
        }

        /// <summary>
        /// Pausing and resuming all tasks waits while an edit holds a transaction open.
        /// </summary>
        public bool CanStartStopAll
        {
            get { return !_repository.IsInTransaction; }
        }

        public DisplayMode TaskDisplayMode
        {
            get { return _displayMode; }
            set
            {
                _displayMode = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("TaskDisplayMode"));
            }
        }

        #region Keeping the lists current

        /// <summary>
        /// Fills both lists from the repository, as after a sync, which notifies nobody.
        /// </summary>
        public void LoadTasks()
        {
            _activeTasks.Clear();
            _runningTasks.Clear();
            foreach (TimerData task in _repository.FindReadyTimers())
            {
                // Loading the timings here finds a task's open timing, and Running depends on it
                // for the check below.
                task.LoadActivations();
                _activeTasks.Add(task);
                if (task.Running)
                    _runningTasks.Add(task);
            }
        }

        /// <summary>
        /// A task that was created, edited, completed or deleted joins or leaves the active list.
        /// </summary>
        private void TaskChanged(TimerData task)
        {
            // A task with DbId of 0 or less counts as new and stays out, as do completed and
            // deleted ones.
            bool active = !task.Complete && !task.Deleted && !task.IsNew;
            if (active && !_activeTasks.Contains(task))
            {
                // A new task (no order yet) goes last; one that comes back takes its old place.
                int index = 0;
                // With Order 0 or less the loop runs to the end, so the task is appended;
                // otherwise it stops at the first task with a higher Order. Example: orders 1, 2,
                // 5 and a task with Order 3 give index 2, before the 5.
                while (index < _activeTasks.Count && (task.Order <= 0 || _activeTasks[index].Order <= task.Order))
                    index++;
                _activeTasks.Insert(index, task);
            }
            else if (!active)
            {
                _activeTasks.Remove(task);
            }
            // Completing or deleting a task stops it, so the running list and the groups are
            // updated on every change, not only on start and stop.
            TaskRunningChanged(task);
            RefreshGroups();
        }

        private void TaskRunningChanged(TimerData task)
        {
            if (task.Running)
            {
                if (!_runningTasks.Contains(task))
                    _runningTasks.Add(task);
            }
            else
            {
                _runningTasks.Remove(task);
            }
        }

        #endregion

        #region Task commands

        public void CreateTask(Window owner)
        {
            Edit(owner, null, null);
        }

        public void CreateTask(Window owner, TaskTemplate template)
        {
            Edit(owner, null, template);
        }

        /// <summary>
        /// A task created this way starts at once.
        /// </summary>
        public void CreateRunningTask(Window owner)
        {
            Edit(owner, null, true);
        }

        public void EditTask(Window owner, TimerData task)
        {
            Edit(owner, task, null);
        }

        private void Edit(Window owner, TimerData task, object creationParameter)
        {
            IObjectEditor<TimerData> editor = _editorFactory.Create();
            editor.EditedObject = task;
            editor.CreationParameter = creationParameter;
            // Only for a created task that the dialog accepted: numbering the list again gives
            // each task in it, including one appended with Order 0, its place as its Order.
            if (editor.ShowDialog(owner) && task == null)
                Renumber();
        }

        public IEnumerable<TaskTemplate> GetAllTaskTemplates()
        {
            return _repository.FindAllTaskTemplates();
        }

        public void SelectReport(Window owner)
        {
            SelectReport dialog = _selectReportFactory.Create();
            dialog.Owner = owner;
            dialog.ShowDialog();
        }

        public void StartTask(TimerData task)
        {
            task.Start();
        }

        /// <summary>
        /// Stops the other running tasks, then starts this one.
        /// </summary>
        public void SwitchToTask(TimerData task)
        {
            // The loop walks a copy because stopping a task can remove it from _runningTasks while
            // the loop runs.
            foreach (TimerData running in _runningTasks.ToList())
            {
                if (running != task)
                    running.Stop();
            }
            task.Start();
        }

        public void StopTask(TimerData task)
        {
            task.Stop();
        }

        public void ResetTask(TimerData task)
        {
            task.Reset();
        }

        public void CompleteTask(TimerData task)
        {
            InTransaction(() => task.Complete = true, task);
        }

        public void DeleteTask(TimerData task)
        {
            InTransaction(() => task.Deleted = true, task);
        }

        /// <summary>
        /// Returns the tasks it stopped, so they can be started again.
        /// </summary>
        public IList<TimerData> StopAll()
        {
            // The returned copy is the list to pass back to StartMultipleTasks after a pause.
            List<TimerData> stopped = _runningTasks.ToList();
            foreach (TimerData task in stopped)
                task.Stop();
            return stopped;
        }

        public void StartMultipleTasks(IList<TimerData> tasks)
        {
            foreach (TimerData task in tasks)
                task.Start();
        }

        public void ResetAll()
        {
            foreach (TimerData task in _activeTasks.ToList())
                task.Reset();
        }

        private void InTransaction(Action change, params TimerData[] tasks)
        {
            // Commit is reached only when change and Save both return; the change runs inside the
            // transaction, so CanStartStopAll is false meanwhile.
            using (var transaction = _repository.BeginTransaction())
            {
                change();
                _repository.Save(tasks);
                transaction.Commit();
            }
        }

        #endregion

        #region Order

        /// <summary>
        /// Places moved just before anchor in the list and saves the new order.
        /// </summary>
        public void MoveBefore(TimerData moved, TimerData anchor)
        {
            Move(moved, anchor, 0);
        }

        public void MoveAfter(TimerData moved, TimerData anchor)
        {
            Move(moved, anchor, 1);
        }

        private void Move(TimerData moved, TimerData anchor, int offset)
        {
            if (moved == anchor)
                return;
            // The anchor is found after the removal, so offset 0 lands before it and 1 after it.
            // Example: list A, B, C, MoveAfter(A, C) removes A to give B, C, then inserts at 1 + 1
            // = 2, giving B, C, A.
            _activeTasks.Remove(moved);
            _activeTasks.Insert(_activeTasks.IndexOf(anchor) + offset, moved);
            Renumber();
        }

        /// <summary>
        /// Numbers the active tasks 1, 2, 3... in list order and saves those whose number changed.
        /// </summary>
        private void Renumber()
        {
            var changed = new List<TimerData>();
            for (int i = 0; i < _activeTasks.Count; i++)
            {
                // Only tasks whose number differs are saved. Example: moving C before A in A, B, C
                // (1, 2, 3) gives C, A, B and saves all three; with no change nothing is saved.
                if (_activeTasks[i].Order != i + 1)
                {
                    _activeTasks[i].Order = i + 1;
                    changed.Add(_activeTasks[i]);
                }
            }
            if (changed.Count > 0)
                InTransaction(() => { }, changed.ToArray());
            // The groups are rebuilt even when no number changed, because Move has changed the
            // list order.
            RefreshGroups();
        }

        #endregion

        #region Grouping

        public IEnumerable<TaskGroupDescription> GroupingOptions
        {
            get { return _groupingOptions; }
        }

        public TaskGroupDescription CurrentGrouping
        {
            get { return _currentGrouping; }
        }

        /// <summary>
        /// Groups the active tasks; null ungroups and gives null.
        /// </summary>
        public IEnumerable GetGroups(TaskGroupDescription grouping)
        {
            // The grouping is remembered first, so later list changes regroup with it; null
            // switches RefreshGroups off.
            _currentGrouping = grouping;
            _groups.Clear();
            if (grouping == null)
                return null;
            RefreshGroups();
            return _groups;
        }

        /// <summary>
        /// The keys of the open groups.
        /// </summary>
        public IList<object> OpenGroups
        {
            get
            {
                // While grouped, reading takes the keys from the live groups, so a later
                // GetGroups(null) still leaves the last read keys for the next grouping.
                if (_currentGrouping != null)
                    _openGroups = _groups.Where(g => g.IsOpen).Select(g => g.Key).ToList();
                return _openGroups;
            }
            set
            {
                _openGroups = value;
                // Groups whose key isn't in the list are closed, not left as they were.
                foreach (TaskGroup group in _groups)
                    group.IsOpen = _openGroups.Contains(group.Key);
            }
        }

        private object GroupKey(TimerData task)
        {
            // The TimerData property named by GroupField is read by reflection. For Color the
            // ColorHelper itself is the key; for Client and Project the object's DbId is, so two
            // instances with the same DbId fall into one group.
            object value = typeof(TimerData).GetProperty(_currentGrouping.GroupField).GetValue(task, null);
            if (value == null || _currentGrouping.ObjectType == null)
                return value;
            return ((LorriNo.Core.DataAccess.IHasId)value).DbId;
        }

        /// <summary>
        /// Brings the groups in line with the active tasks: a group per key in the order its first
        /// task comes, each group's tasks in list order.
        /// </summary>
        private void RefreshGroups()
        {
            if (_currentGrouping == null)
                return;
            // A list of key and task pairs instead of a dictionary, because a null key (no client
            // or project) must form a group of its own.
            var wanted = new List<KeyValuePair<object, List<TimerData>>>();
            foreach (TimerData task in _activeTasks)
            {
                object key = GroupKey(task);
                var entry = wanted.FirstOrDefault(w => Equals(w.Key, key));
                // FirstOrDefault gives a pair with a null Value when no key matched, which marks a
                // key not seen yet.
                if (entry.Value == null)
                {
                    entry = new KeyValuePair<object, List<TimerData>>(key, new List<TimerData>());
                    wanted.Add(entry);
                }
                entry.Value.Add(task);
            }
            // Groups whose key has no task left are removed first, so each group that remains has
            // a key still wanted.
            foreach (TaskGroup stale in _groups.Where(g => !wanted.Any(w => Equals(w.Key, g.Key))).ToList())
                _groups.Remove(stale);
            for (int i = 0; i < wanted.Count; i++)
            {
                TaskGroup group = _groups.FirstOrDefault(g => Equals(g.Key, wanted[i].Key));
                if (group == null)
                {
                    // The name comes from the first task's raw property value, e.g. the client
                    // object's ToString, or "(none)" for a null value.
                    object sample = typeof(TimerData).GetProperty(_currentGrouping.GroupField).GetValue(wanted[i].Value[0], null);
                    group = new TaskGroup { Key = wanted[i].Key, Name = sample == null ? "(none)" : sample.ToString(), IsOpen = _openGroups.Contains(wanted[i].Key) };
                    _groups.Insert(i, group);
                }
                else
                {
                    // Earlier positions already hold the keys wanted before this one, so the
                    // group's index is at least i and Move only pulls it forward; reusing it keeps
                    // its IsOpen.
                    _groups.Move(_groups.IndexOf(group), i);
                }
                // The tasks are filled again in active list order. Example: A (client X), B (no
                // client), C (client X) give group X with A, C and group (none) with B.
                group.Tasks.Clear();
                foreach (TimerData task in wanted[i].Value)
                    group.Tasks.Add(task);
            }
        }

        #endregion
    }
}
