/*
 * Runs callbacks at given times through one shared static DispatcherTimer, so they run on the
 * dispatcher thread that created the timer. _operations holds the pending callbacks, and
 * _nextOperation holds the earliest pending time, which the timer interval targets. Each tick runs
 * every due callback, removes it, and rearms the timer for the earliest one still waiting.
 */
namespace MultiTimer
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Threading;

    public class DelayDispatch
    {
        private static DispatcherTimer _timer = new DispatcherTimer();
        private static List<Operation> _operations = new List<Operation>();
        private static DateTime? _nextOperation = null;

        static DelayDispatch()
        {
            _timer.Tick += TimerTick;
        }

        /// <summary>
        /// _nextOperation is recomputed from scratch while scanning, and due operations are removed
        /// without advancing i. The interval has a floor of 0.5 seconds; an operation due in 0.2
        /// seconds makes the timer wait 0.5 seconds.
        /// </summary>
        private static void TimerTick(object sender, EventArgs e)
        {
            _timer.Stop();
            var now = DateTime.Now;
            _nextOperation = null;
            int i = 0;
            while (i < _operations.Count)
            {
                if (_operations[i].at <= now)
                {
                    _operations[i].proc();
                    _operations.RemoveAt(i);
                }
                else
                {
                    if (!_nextOperation.HasValue || _nextOperation.Value > _operations[i].at)
                        _nextOperation = _operations[i].at;
                    i++;
                }
            }
            if (_nextOperation.HasValue)
            {
                _timer.Interval = TimeSpan.FromSeconds(Math.Max(0.5, (_nextOperation.Value - DateTime.Now).TotalSeconds));
                _timer.Start();
            }
        }

        public static void RunAt(DateTime at, DelayedExecution proc)
        {
            // A time that is now or in the past runs the callback at once, on the calling thread,
            // without queueing it.
            if (at <= DateTime.Now)
            {
                proc();
                return;
            }
            // A new earliest time restarts the timer for it. Later times are only queued, and the
            // tick that rescans the list finds them.
            if (!_nextOperation.HasValue || at < _nextOperation.Value)
            {
                _timer.Stop();
                _operations.Add(new Operation { at = at, proc = proc });
                _nextOperation = at;
                _timer.Interval = TimeSpan.FromSeconds(Math.Max(0.5, (at - DateTime.Now).TotalSeconds));
                _timer.Start();
                return;
            }
            _operations.Add(new Operation { at = at, proc = proc });
        }

        /// <summary>
        /// Converts the delay into an absolute time measured from now.
        /// </summary>
        public static void DelayRun(TimeSpan delay, DelayedExecution proc)
        {
            RunAt(DateTime.Now + delay, proc);
        }

        private class Operation
        {
            public DateTime at;
            public DelayedExecution proc;
        }

        public delegate void DelayedExecution();
    }
}
