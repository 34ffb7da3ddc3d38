/*
 * Registers GenericFactory<> as the automatic implementation of IFactory<>. Asking the container
 * for IFactory<T> then yields a factory whose Create calls GetObject<T> each time, provided T's
 * provider uses AlwaysCreateNew.
 */
namespace LorriNo.Core.IoC.Plugins
{
    using Core.ActionInterfaces;

    public class AutoFactoryPlugin : IContainerPlugin
    {
        public void Initialize(Container container)
        {
            container.RegisterAutoGenericInterface(typeof(IFactory<>), typeof(GenericFactory<>), ReusePolicy.AlwaysCreateNew);
        }

        private class GenericFactory<T> : IFactory<T>
        {
            private Container _container;

            public GenericFactory(Container container)
            {
                _container = container;
            }

            public T Create()
            {
                return _container.GetObject<T>();
            }
        }
    }
}
