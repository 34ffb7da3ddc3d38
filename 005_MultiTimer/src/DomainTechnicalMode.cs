/*
 * Tracks whether any caller currently holds technical mode, allowing several holders to overlap.
 * Each handle returned by EnterTechnicalMode adds one to a shared count when created and takes one
 * away when disposed. IsInTechnicalMode is true while the count is above zero, and every read or
 * write of the count happens under one lock.
 */
using System;
using LorriNo.Core.IoC;

namespace MultiTimer
{
    [ServiceProvider(ReusePolicy.SaveAndUseExisting)]
    public class DomainTechnicalMode
    {
        private int _technicalModeCount;
        private object _lock = new object();

        public IDisposable EnterTechnicalMode()
        {
            return new HoldCount(this);
        }


        private class HoldCount: IDisposable
        {
            private DomainTechnicalMode _owner;

            public HoldCount(DomainTechnicalMode owner)
            {
                _owner = owner;
                lock(_owner._lock)
                {
                    _owner._technicalModeCount++;
                }
            }

            public void Dispose()
            {
                // Clearing _owner after the first Dispose makes any later Dispose a no-op, so one
                // handle never lowers the count twice.
                if (_owner == null) return;

                lock (_owner._lock)
                {
                    _owner._technicalModeCount--;
                }

                _owner = null;
            }
        }

        public bool IsInTechnicalMode
        {
            get
            {
                lock (_lock)
                {
                    return _technicalModeCount > 0;
                }
            }
        }
    }
}
