/*
 * Raises the lifecycle events of a TimerData task (started, stopped, countdown ended, created,
 * deleted, completed, edited) when the coordinator forwards a notification. Each instance
 * registers itself with the injected coordinator in its constructor, and the coordinator reaches
 * it through the matching Call* method. Each Call* method raises its event only when at least one
 * handler is attached.
 */
using System;
using LorriNo.Core.IoC;

namespace MultiTimer
{
    internal class TaskNotifications:ITaskNotifications
    {
        public TaskNotifications(ITaskNotificationsCoordinator coordinator)
        {
            // Registration happens during construction. TaskNotificationsCoordinator keeps only a
            // WeakReference to this object, so it gets calls only while something else keeps it
            // alive.
            coordinator.RegisterForNotifications(this);
        }

        #region ITaskNotifications Members

        /// <summary>
        /// Subscribers see every notification passed through the coordinator, whichever object
        /// raised it; the TimerData argument identifies the task.
        /// </summary>
        public event Action<TimerData> TaskStarted;
        public event Action<TimerData> TaskStopped;
        public event Action<TimerData> CountdownEnded;
        public event Action<TimerData> TaskCreated;
        public event Action<TimerData> TaskDeleted;
        public event Action<TimerData> TaskCompleted;
        public event Action<TimerData> TaskEdited;
        
        public void CallTaskStarted(TimerData sender)
        {
            // Without this check, raising an event that has no subscribers would throw a
            // NullReferenceException; with no handlers the call does nothing.
            if (TaskStarted != null)
            {
                TaskStarted.Invoke(sender);
            }
        }
        public void CallTaskStopped(TimerData sender)
        {
            if (TaskStopped != null)
            {
                TaskStopped.Invoke(sender);
            }
        }
        public void CallCountdownEnded(TimerData sender)
        {
            if (CountdownEnded != null)
            {
                CountdownEnded.Invoke(sender);
            }
        }
        public void CallTaskCreated(TimerData sender)
        {
            if (TaskCreated != null)
            {
                TaskCreated.Invoke(sender);
            }
        }
        public void CallTaskDeleted(TimerData sender)
        {
            if (TaskDeleted != null)
            {
                TaskDeleted.Invoke(sender);
            }
        }
        public void CallTaskCompleted(TimerData sender)
        {
            if (TaskCompleted != null)
            {
                TaskCompleted.Invoke(sender);
            }
        }
        public void CallTaskEdited(TimerData sender)
        {
            if(TaskEdited != null)
            {
                TaskEdited.Invoke(sender);
            }
        }
        #endregion
    }
}
