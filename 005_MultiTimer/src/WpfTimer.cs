/*
 * Adapts a WPF DispatcherTimer to ITimer, so ticks arrive on the dispatcher thread that created
 * the timer. Interval and Enabled pass straight through; setting Enabled to true starts the timer
 * and false stops it.
 */
using System;
using System.Windows.Threading;

using MultiTimer.ActionInterfaces;

namespace MultiTimer
{
    public class WpfTimer: ITimer
    {
        DispatcherTimer _timer = new DispatcherTimer();

        public WpfTimer()
        {
            _timer = new DispatcherTimer();
            _timer.Tick += new EventHandler(TimerTick);
        }

        /// <summary>
        /// Re-raises the tick with this wrapper as the sender, and only when someone has
        /// subscribed.
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            if (Tick != null)
                Tick(this, EventArgs.Empty);
        }

        public TimeSpan Interval
        {
            get
            {
                return _timer.Interval;
            }
            set
            {
                _timer.Interval = value;
            }
        }

        public bool Enabled
        {
            get
            {
                return _timer.IsEnabled;
            }
            set
            {
                _timer.IsEnabled = value;
            }
        }

        public event EventHandler Tick;
    }
}
