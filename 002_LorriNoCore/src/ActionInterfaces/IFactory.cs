/*
 * Declares a generic contract with one parameterless method that returns a T.
 */
namespace LorriNo.Core.ActionInterfaces
{
    public interface IFactory<T>
    {
        T Create();
    }

}
