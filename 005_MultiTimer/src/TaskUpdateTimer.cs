/*
 * Runs a one-second DispatcherTimer that calls UpdateTime on each registered TimerData. The timer
 * runs only while at least one task is registered: it starts on the first registration and stops
 * when the list becomes empty. Ticks run on the dispatcher thread that created the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using LorriNo.Core.IoC;

namespace MultiTimer
{
    [ServiceProvider(ReusePolicy.SaveAndUseExisting)]
    public class TaskUpdateTimer
    {
        protected TaskUpdateTimer()
        {
            _toNotify = new List<TimerData>();
            _updateTaskTimeTimer = new DispatcherTimer();
            _updateTaskTimeTimer.Interval = TimeSpan.FromSeconds(1);
            _updateTaskTimeTimer.Tick += UpdateTaskTimeTimer_Tick;
        }
        public void RegisterForUpdate(TimerData task)
        {
            // The count is checked before Add so the timer starts only on the change from zero
            // tasks to one. Registering the same task twice adds it twice, so it is updated twice
            // per tick and must be unregistered twice.
            if (_toNotify.Count == 0)
            {
                _updateTaskTimeTimer.Start();
            }
            _toNotify.Add(task);
        }

        public void UnregisterForUpdate(TimerData task)
        {
            // List.Remove removes only the first matching entry and does nothing when the task is
            // absent.
            _toNotify.Remove(task);
            if(_toNotify.Count==0)
            {
                _updateTaskTimeTimer.Stop();
            }
        }

        public bool IsRegistered(TimerData task)
        {
            return _toNotify.Contains(task);
        }

        private void UpdateTaskTimeTimer_Tick(object sender, EventArgs e)
        {
            // Iterating a copy lets UpdateTime register or unregister tasks during the tick
            // without breaking the loop.
            foreach(TimerData timer in new List<TimerData>(_toNotify))
            {
                timer.UpdateTime();
            }
        }

        private List<TimerData> _toNotify;
        private System.Windows.Threading.DispatcherTimer _updateTaskTimeTimer;
    }
}
