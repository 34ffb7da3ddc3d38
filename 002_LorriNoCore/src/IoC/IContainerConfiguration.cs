/*
 * Declares the settings a container reads: plugin types, assemblies to register, the preferred
 * provider and parameters per type, and an auto-register flag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LorriNo.Core.IoC
{
    public interface IContainerConfiguration
    {
        IList<Type> PreRegisterPluginTypes { get; }

        IList<Assembly> AssembliesToRegister { get; }

        IList<Type> PluginsViaGetObject { get; }

        Type GetPreferedProvider(Type service);

        IDictionary<string, object> GetParametersFor(Type serviceOrProvider);

        bool AutoRegisterAssemblies { get; }
    }
}
