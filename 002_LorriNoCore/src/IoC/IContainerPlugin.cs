/*
 * Declares a plugin hook that receives the Container when it is initialized.
 */
namespace LorriNo.Core.IoC
{
    public interface IContainerPlugin
    {
        void Initialize(Container container);
    }
}
