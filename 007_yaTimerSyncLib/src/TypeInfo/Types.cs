/*
 * String names of the five item types, the kind of value used for type parameters and
 * SupportedTypes.
 */
namespace yaTimerSyncLib.TypeInfo
{
    public struct Types
    {
        public const string Task = "Task";
        public const string TimingEvent = "TimingEvent";
        public const string Project = "Project";
        public const string Client = "Client";
        public const string TaskTemplate = "TaskTemplate";
    }


}
