/*
 * Abstracts a timer with a settable interval, an on/off switch and a Tick event.
 */
using System;

namespace MultiTimer.ActionInterfaces
{
    public interface ITimer
    {
        TimeSpan Interval { get; set; }
        bool Enabled { get; set; }
        event EventHandler Tick;
    }
}
