/*
 * Exception with no message or extra data, raised when the user cancels.
 */
using System;

namespace yaTimerSyncLib
{
    public class CanceledByUserException : Exception
    {
        public CanceledByUserException()
            : base()
        { }
    }
}
