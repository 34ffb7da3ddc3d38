/*
 * Uses an IoC container to activate plugins: InitializePlugins activates every IInitializePlugin,
 * and GetConfigurablePlugins returns the IConfigurePlugin instances it activates.
 */
using System.Collections.Generic;
using LorriNo.Core.IoC;
using yaTimerSyncLib.Plugin;

namespace MultiTimer.UIControllers
{
    public class PluginController
    {
        private readonly Container _container;

        protected PluginController(Container container)
        {
            _container = container;
        }

        public void InitializePlugins()
        {
            _container.ActivateAll(typeof(IInitializePlugin));
        }

        internal IList<IConfigurePlugin> GetConfigurablePlugins()
        {
            return _container.ActivateAll<IConfigurePlugin>();
        }
    }
}
