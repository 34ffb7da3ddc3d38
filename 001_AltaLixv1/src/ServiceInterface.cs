/*
 * Exposes an object that can be used across application domains, whose InstallUpdates call passes
 * its arguments to handlers registered on one static event.
 */
using System;
using System.Runtime.CompilerServices;

namespace AltaLix.v1
{
    public class ServiceInterface : MarshalByRefObject
    {
        // Define the event-handling method signature.
        public delegate void InstallUpdatesMethod(String localFile, byte[] sig, int processId, String callerLocation);

        /// <summary>
        /// Static, so every instance raises the same handler list.
        /// </summary>
        private static InstallUpdatesMethod _installUpdatesEvent;

        public static event InstallUpdatesMethod InstallUpdatesEvent
        {
            // On a static accessor, Synchronized locks on the type, so add and remove run one at a
            // time.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _installUpdatesEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _installUpdatesEvent -= value;
            }
        }

        public void InstallUpdates(String localFile, byte[] sig, int processId, String callerLocation)
        {
            // With no subscribers, the delegate is null and the call does nothing.
            _installUpdatesEvent?.Invoke(localFile, sig, processId, callerLocation);
        }
    }
}
