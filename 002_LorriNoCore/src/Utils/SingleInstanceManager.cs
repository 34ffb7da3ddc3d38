/*
 * Lets only one process per id own a named system mutex. The id is hashed with MD5 into a hex
 * string that names both the mutex and a manual-reset event called "Activate" plus the hash. The
 * first Start on a machine gets the mutex, returns true, and runs a thread that raises Activate
 * every time the event is signalled. Later starters can signal that event to wake the first one,
 * and they return false. Stop releases the mutex, marks the object as closing and signals the
 * event, so the thread closes the event and exits.
 */
using System;
using System.Threading;
using System.Security.Cryptography;
using System.Text;
using LorriNo.Core.IoC;


namespace LorriNo.Core.Utils
{

    [ServiceProvider(ReusePolicy.SaveAndUseExisting)]
    public class SingleInstanceManager
    {
        private Mutex _instanceMutex;
        private EventWaitHandle _activateEvent;
        private Thread _waitForActivate;
        private bool _hasMutex;
        private object _lock = new object();
        private bool _closing;

        public bool Start(string id, bool sendActivateSignal)
        {
            // Start works once per object; a second call throws, even after Stop.
            if (_instanceMutex != null)
                throw new Exception("SingleInstanceManager already in use");

            MD5CryptoServiceProvider sp = new MD5CryptoServiceProvider();
            string hash = string.Empty;

            // MD5 gives 16 bytes, written as 32 lowercase hex characters, so any id string yields
            // a fixed-length name.
            foreach (byte b in sp.ComputeHash(Encoding.ASCII.GetBytes(id)))
            {
                hash += b.ToString("x2");
            }

            _activateEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "Activate" + hash);
            _instanceMutex = new Mutex(false, hash);

            // A zero timeout makes this a non-blocking test of whether another process already
            // holds the mutex.
            if (_instanceMutex.WaitOne(0, false))
            {
                _hasMutex = true;

                // The new thread is a foreground thread, so the process keeps running until Stop
                // ends the loop.
                _waitForActivate = new Thread(delegate()
                {
                    while (true)
                    {
                        _activateEvent.WaitOne();
                        lock (_lock)
                            if (_closing)
                            {
                                _activateEvent.Close();
                                break;
                            }

                        // Activate handlers run on this waiting thread with a null sender.
                        OnActivate();
                        // Manual-reset event, so it must be reset after handling or the loop would
                        // spin; not once Stop has signalled, or its signal would be lost.
                        lock (_lock)
                            if (!_closing)
                                _activateEvent.Reset();
                    }
                });

                _waitForActivate.Start();

                return true;
            }
            else
            {
                if (sendActivateSignal)
                    _activateEvent.Set();

                // The second instance only needed the event to signal it, so it drops its handle.
                _activateEvent.Close();
                _activateEvent = null;

                return false;
            }            
        }

        private void OnActivate()
        {
            if (Activate != null)
                Activate(null, EventArgs.Empty);
        }

        public void Stop()
        {
            if (_hasMutex)
            {
                _hasMutex = false;
                // ReleaseMutex must run on the thread that acquired the mutex, so Stop belongs on
                // the same thread as Start.
                _instanceMutex.ReleaseMutex();

                lock (_lock)
                    _closing = true;

                if (_activateEvent != null)
                    _activateEvent.Set();
            }
        }

        public event EventHandler Activate;
    }
}
