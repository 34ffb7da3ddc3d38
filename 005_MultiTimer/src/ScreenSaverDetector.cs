/*
 * Reports when the screen saver starts or stops by combining two sources: a 30-second timer that
 * polls Windows through SystemParametersInfo, and session lock and unlock events. Both paths
 * update the shared _lastState, so each change raises one Activated or Deactivated event rather
 * than repeats, and _locked pauses polling while the session is locked. Locking counts as
 * activation. Polling runs only while IsNotificationEnabled is true, but session events arrive
 * either way.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using MultiTimer.ActionInterfaces;

namespace MultiTimer
{
    public class ScreenSaverDetector
    {
        const int SPI_GETSCREENSAVERRUNNING = 114;

        [DllImport("user32.dll")]
        static extern int SystemParametersInfo(int uAction, int uParam, ref int lpvParam, int fuWinIni);

        readonly ITimer _timer;
        /// <summary>
        /// _lastState is the last reported state, used to suppress repeat events; _locked is true
        /// between a lock and the next unlock.
        /// </summary>
        bool _lastState, _locked;

        public ScreenSaverDetector(ITimer timer)
        {
            _timer = timer;
            _timer.Interval = new TimeSpan(0, 0, 0, 30, 0);
            _timer.Tick += TimerTick;

            SystemEvents.SessionSwitch += SessionSwitch;
        }

        void SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
                    _locked = true;
                    if (!_lastState)
                    {
                        _lastState = true;
                        OnScreenSaverActivated();
                    }
                    break;
                case SessionSwitchReason.SessionUnlock:
                    _locked = false;
                    // On unlock the state stays active if the query confirms a screen saver is
                    // still running; if the query fails, the screen saver is assumed to have
                    // stopped.
                    if (_lastState)
                    {
                        bool state;
                        if (CheckIfScreenSaverRunning(out state))
                        {
                            if (!state)
                            {
                                _lastState = false;
                                OnScreenSaverDeactivated();
                            }
                        }
                        else
                        {
                            _lastState = false;
                            OnScreenSaverDeactivated();
                        }
                    }
                    break;
            }
        }

        void TimerTick(object sender, EventArgs e)
        {
            // While locked, the lock event owns the state, so polling is skipped and cannot report
            // a deactivation until unlock.
            if (_locked)
                return;
            bool result;

            // A failed query leaves the state as it was rather than guessing.
            if (!CheckIfScreenSaverRunning(out result)) return;

            if (result)
            {
                if (!_lastState)
                {
                    _lastState = true;
                    OnScreenSaverActivated();
                }
            }
            else
            {
                if (_lastState)
                {
                    _lastState = false;
                    OnScreenSaverDeactivated();
                }
            }
        }

        bool CheckIfScreenSaverRunning(out bool result)
        {
            var screenSaver = -1;
            int ok = SystemParametersInfo(SPI_GETSCREENSAVERRUNNING, 0, ref screenSaver, 0);

            // Any nonzero output counts as running. The return value reports whether the Win32
            // call succeeded, and callers ignore the result when it did not.
            result = !(screenSaver == 0);

            return ok != 0;
        }

        public bool IsScreenSaverRunning
        {
            get
            {
                bool result;

                return CheckIfScreenSaverRunning(out result) ? result : false;
            }
        }

        public bool IsNotificationEnabled
        {
            get { return _timer.Enabled; }
            set { _timer.Enabled = value; }
        }

        public event EventHandler ScreenSaverActivated;
        protected virtual void OnScreenSaverActivated()
        {
            if (ScreenSaverActivated != null)
                ScreenSaverActivated(this, EventArgs.Empty);
        }

        public event EventHandler ScreenSaverDeactivated;
        protected virtual void OnScreenSaverDeactivated()
        {
            if (ScreenSaverDeactivated != null)
                ScreenSaverDeactivated(this, EventArgs.Empty);
        }
    }
}
