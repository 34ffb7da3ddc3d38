/*
 * Implements IInvoker by calling the delegate synchronously on the caller's thread through
 * DynamicInvoke.
 */
using System;
using LorriNo.Core.ActionInterfaces;

namespace LorriNo.Core.Utils
{
    public class DirectInvoker : IInvoker
    {
        #region IInvoker Members

        public object Invoke(Delegate toInvoke, params object[] arguments)
        {
            return toInvoke.DynamicInvoke(arguments);
        }

        #endregion
    }
}
