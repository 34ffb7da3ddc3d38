/*
 * Builds the IoC container from the Config/Container.xml resource and registers the application's
 * configuration provider, ApplicationData.ConfigurationProvider, as the IConfigProvider
 * implementation.
 */
namespace MultiTimer
{
    using System;
    using LorriNo.Core.IoC;
    using LorriNo.Wpf.IoC;

    public class ContainerConfiguration
    {
        public static Container CreateContainer()
        {
            var container = new Container(new XmlResourceContainerConfiguration(new Uri("/Config/Container.xml", UriKind.Relative)));
            container.RegisterExistingProvider(ApplicationData.ConfigurationProvider, new Type[] { typeof(MultiTimer.ConfigProviders.IConfigProvider) });
            return container;
        }
    }
}
