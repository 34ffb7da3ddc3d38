/*
 * Registers GenericResolver<> for IResolve<>, so IResolve<T> defers GetObject<T> until Resolve is
 * called. Container only builds it when T's provider uses SaveAndUseExisting.
 */
namespace LorriNo.Core.IoC.Plugins
{
    using Core.ActionInterfaces;

    public class AutoResolvePlugin : IContainerPlugin
    {
        public void Initialize(Container container)
        {
            container.RegisterAutoGenericInterface(typeof(IResolve<>), typeof(GenericResolver<>), ReusePolicy.SaveAndUseExisting);
        }

        private class GenericResolver<T> : IResolve<T>
        {
            private Container _container;

            public GenericResolver(Container container)
            {
                _container = container;
            }

            public T Resolve()
            {
                return _container.GetObject<T>();
            }
        }
    }
}
