/*
 * Passes task notifications to every registered ITaskNotifications listener. Listeners are held as
 * weak references. Each Notify* method wraps the matching Call* method in a delegate and hands it
 * to Notify, which invokes it on each live target in registration order. Notify then prunes
 * references whose targets have been garbage collected.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using LorriNo.Core.IoC;

namespace MultiTimer
{
    [ServiceProvider(ReusePolicy.SaveAndUseExisting)]
    internal class TaskNotificationsCoordinator : ITaskNotificationsCoordinator
    {
        public TaskNotificationsCoordinator()
        {
        }

        /// <summary>
        /// Weak references let a listener be collected even though it is registered. A collected
        /// listener's Target becomes null and is removed on the next pass through Notify that finds
        /// it.
        /// </summary>
        private List<WeakReference> _targets = new List<WeakReference>();

        #region ITaskNotificationsCoordinator Members

        /// <summary>
        /// Removes dead entries in place, advancing the index only when nothing was removed,
        /// because RemoveAt shifts the later items down. Example: for [live, dead, dead, live], i
        /// moves 0→1, both dead entries are removed at index 1, and i then moves to 2, leaving two
        /// entries.
        /// </summary>
        private void CleanUp()
        {
            int i = 0;
            while (i < _targets.Count)
            {
                if (_targets[i].Target == null)
                {
                    _targets.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }
        }

        private void Notify(Action<ITaskNotifications> call)
        {
            bool cleanUp = false;
            // Iterating a copy means a handler that registers a new listener does not break the
            // loop with a collection-modified exception. A listener added this way is not notified
            // until the next call.
            foreach (WeakReference item in new List<WeakReference>(_targets))
            {
                // Reading Target once into a local keeps the object alive between the null check
                // and the call.
                ITaskNotifications notif = item.Target as ITaskNotifications;
                if (notif != null)
                {
                    call.Invoke(notif);
                }
                else
                {
                    // Removal is deferred until after the loop and done only when a dead entry was
                    // actually seen.
                    cleanUp = true;
                }
            }
            if (cleanUp)
            {
                CleanUp();
            }
        }

        public void RegisterForNotifications(ITaskNotifications target)
        {
            _targets.Add(new WeakReference(target));
        }

        public void NotifyTaskStarted(TimerData sender)
        {
            Notify(target => target.CallTaskStarted(sender));
        }

        public void NotifyTaskStopped(TimerData sender)
        {
            Notify(target => target.CallTaskStopped(sender));
        }

        public void NotifyCountdownEnded(TimerData sender)
        {
            Notify(target => target.CallCountdownEnded(sender));
        }

        public void NotifyTaskCreated(TimerData sender)
        {
            Notify(target => target.CallTaskCreated(sender));
        }

        public void NotifyTaskDeleted(TimerData sender)
        {
            Notify(target => target.CallTaskDeleted(sender));
        }

        public void NotifyTaskCompleted(TimerData sender)
        {
            Notify(target => target.CallTaskCompleted(sender));
        }

        public void NotifyTaskEdited(TimerData sender)
        {
            Notify(target => target.CallTaskEdited(sender));
        }

        #endregion
    }
}
