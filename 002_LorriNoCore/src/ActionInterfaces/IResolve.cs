/*
 * Declares a generic contract with one parameterless method that yields a T.
 */
namespace LorriNo.Core.ActionInterfaces
{
    public interface IResolve<T>
    {
        T Resolve();
    }

}
