/*
 * Contract for a listener of task lifecycle changes, each event carrying the affected TimerData.
 * Each event is paired with a same-named Call method, so code outside the implementing class can
 * raise that event on it.
 */
using System;

namespace MultiTimer
{
    public interface ITaskNotifications
    {
        event Action<TimerData> TaskStarted;
        event Action<TimerData> TaskStopped;
        event Action<TimerData> CountdownEnded;
        event Action<TimerData> TaskCreated;
        event Action<TimerData> TaskDeleted;
        event Action<TimerData> TaskCompleted;
        event Action<TimerData> TaskEdited;

        /// <summary>
        /// C# lets only the declaring type raise an event, so these methods are the way for outside
        /// callers to fire the events above.
        /// </summary>
        void CallTaskStarted(TimerData sender);
        void CallTaskStopped(TimerData sender);
        void CallCountdownEnded(TimerData sender);
        void CallTaskCreated(TimerData sender);
        void CallTaskDeleted(TimerData sender);
        void CallTaskCompleted(TimerData sender);
        void CallTaskEdited(TimerData sender);
    }
}
