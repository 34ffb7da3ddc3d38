/*
 * Contract for a hub that accepts ITaskNotifications targets through RegisterForNotifications and
 * offers one Notify method for each of their Call methods.
 */
namespace MultiTimer
{
    public interface ITaskNotificationsCoordinator
    {
        void RegisterForNotifications(ITaskNotifications target);

        void NotifyTaskStarted(TimerData sender);
        void NotifyTaskStopped(TimerData sender);
        void NotifyCountdownEnded(TimerData sender);
        void NotifyTaskCreated(TimerData sender);
        void NotifyTaskDeleted(TimerData sender);
        void NotifyTaskCompleted(TimerData sender);
        void NotifyTaskEdited(TimerData sender);
    }
}
