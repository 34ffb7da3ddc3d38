/*
 * Property-name string constants grouped by item type, with one nested class for each type in
 * Types; several types share the value "Name".
 */
namespace yaTimerSyncLib.TypeInfo
{
    public class Properties
    {
        public class Task
        {
            public const string Name = "Name";
        }
        public class TimingEvent
        {
            public const string StartTime = "StartTime";
        }
        public class Project
        {
            public const string Name= "Name";
        }
        public class Client
        {
            public const string Name = "Name";
        }
        public class TaskTemplate
        {
            public const string Name = "Name";
        }
        
    }
}
