/*
 * Declares a contract for calling a delegate with arguments and returning its result.
 */
using System;

namespace LorriNo.Core.ActionInterfaces
{
    public interface IInvoker
    {
        object Invoke(Delegate toInvoke, params object[] arguments);
    }
}
