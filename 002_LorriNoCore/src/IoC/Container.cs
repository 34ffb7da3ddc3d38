/*
 * A dependency-injection container. The constructor registers the container itself, runs
 * pre-registration plugins, registers the configured assemblies (and optionally every loaded
 * assembly marked with ServiceProviderAttribute), and finally builds the remaining plugins through
 * GetObject. Each provider class becomes one ProviderData holding its reuse policy, chosen
 * constructor and Injected members. That record is filed under the class itself and under its
 * interfaces or OnlySupport list, and a plugin can cancel each pairing. Resolution runs
 * FindProvider, then InternalActivate. InternalActivate builds the instance from constructor
 * arguments, caches it if shared, fills Injected members and runs initialize handlers. _creating
 * catches constructor cycles across nested calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LorriNo.Core.IoC
{
    public class Container
    {
        /// <summary>
        /// One record per provider class, shared by every service it is filed under. The
        /// InitializeProvider list is the same object handed to plugins in
        /// PluginRegisterProviderEventArgs, so handlers they add run on each later activation of
        /// this provider.
        /// </summary>
        private class ProviderData
        {
            public Type ProviderType;
            public ReusePolicy Reuse;
            public List<MemberInfo> ToInject;
            public ConstructorInfo Constructor;

            public List<EventHandler<PluginInitializeProviderEventArgs>> InitializeProvider
                = new List<EventHandler<PluginInitializeProviderEventArgs>>();
        }


        /// <summary>
        /// Invoked for every service-provider pairing before it is filed. The container's own
        /// pairing is made in the constructor before any plugin runs, so handlers never see it.
        /// </summary>
        public EventHandler<PluginRegisterProviderEventArgs> PluginRegisterProvider;

        public class PluginRegisterProviderEventArgs : EventArgs
        {
            public readonly Type Service;
            public readonly Type Provider;
            public readonly ReusePolicy ReusePolicy;
            /// <summary>
            /// Setting Cancel skips filing this provider under this one service; its other pairings
            /// are still made.
            /// </summary>
            public bool Cancel;
            public readonly IList<EventHandler<PluginInitializeProviderEventArgs>> InitializeProvider;

            public PluginRegisterProviderEventArgs(Type service, Type provider, ReusePolicy reusePolicy, IList<EventHandler<PluginInitializeProviderEventArgs>> initalizeProvider)
            {
                Service = service;
                Provider = provider;
                this.ReusePolicy = reusePolicy;
                InitializeProvider = initalizeProvider;
            }
        }

        public class PluginInitializeProviderEventArgs : EventArgs
        {
            /// <summary>
            /// The newly created provider.
            /// </summary>
            public object NewProvider;
            /// <summary>
            /// Maps all dependencies of the new provider. <see cref="Type"/>
            /// specifies the service being injected, and <see cref="object"/>
            /// specifies the provider that was injected to satisfy the service.
            /// </summary>
            public IDictionary<Type, object> InjectedProviders;
        }

        /// <summary>
        /// Pairs an open generic implementation with the reuse policy that a type argument's
        /// provider must have for the implementation to be used; see FindProvider.
        /// </summary>
        private class AutoGenericInterface
        {
            public Type Implementor;
            public ReusePolicy Reuse;
        }

        private IContainerConfiguration _config;

        /// <summary>
        /// Shared instances keyed by provider type, so there is at most one per class, whichever
        /// services asked for it.
        /// </summary>
        private Dictionary<Type, object> _exisitingProviders = new Dictionary<Type, object>();
        /// <summary>
        /// Maps each service type to its providers in registration order. The first entry is the
        /// default when neither an existing instance nor a preferred type decides.
        /// </summary>
        private Dictionary<Type, List<ProviderData>> _serviceMap = new Dictionary<Type, List<ProviderData>>();
        private Dictionary<Type, AutoGenericInterface> _autoGenericMap = new Dictionary<Type, AutoGenericInterface>();

        //Used to prevent circular assosiations when building a providers constructors dependencies.
        private Dictionary<ProviderData, object> _creating = new Dictionary<ProviderData, object>();
        /// <summary>
        /// Maps each provider type to the ProviderData built by CreateProviderData. Only
        /// GetProvider reads it, and a later registration of the same class replaces the entry.
        /// </summary>
        private Dictionary<Type, ProviderData> _providerMap = new Dictionary<Type, ProviderData>();

        public Container(IContainerConfiguration config)
        {
            _config = config;

            // Filed first so that constructors can take the Container itself, as the generic
            // factory and resolver plugins do.
            RegisterExistingProvider(this, typeof(Container));

            foreach(Type type in config.PreRegisterPluginTypes)
            {
                // Built with Activator because nothing is registered yet. These plugins can attach
                // PluginRegisterProvider before any assembly is filed.
                IContainerPlugin plugin = (IContainerPlugin)Activator.CreateInstance(type);

                plugin.Initialize(this);
            }

            foreach (Assembly toRegister in config.AssembliesToRegister)
            {
                RegisterAssembly(toRegister);
            }

            if (config.AutoRegisterAssemblies)
            {
                foreach (Assembly toRegister in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Here the attribute is looked for on the assembly, not on its types.
                    if (toRegister.GetCustomAttributes(typeof(ServiceProviderAttribute), false).Length > 0)
                    {
                        RegisterAssembly(toRegister);
                    }
                }
            }

            // These come last, so GetObject can build them and their dependencies from everything
            // registered above.
            foreach(Type type in config.PluginsViaGetObject)
            {
                IContainerPlugin plugin = (IContainerPlugin)(this.GetObject(type));
                plugin.Initialize(this);
            }
        }

        /// <summary>
        /// The provider is filed only under the services passed, not under its own type unless that
        /// type is passed too.
        /// </summary>
        public void RegisterExistingProvider(object provider, params Type[] services)
        {
            ProviderData providerData = new ProviderData();
            providerData.ProviderType = provider.GetType();
            providerData.Reuse = ReusePolicy.SaveAndUseExisting;

            foreach (Type service in services)
            {
                RegisterProviderInternal(service, providerData);
            }

            // Add throws if an instance of the same runtime type was registered before, and it
            // does so after the new service pairings have already been made.
            _exisitingProviders.Add(providerData.ProviderType, provider);
        }

        public void RegisterAutoGenericInterface(Type iface, Type implementation, ReusePolicy forReusePolicy)
        {
            AutoGenericInterface gen = new AutoGenericInterface();

            gen.Implementor = implementation;
            gen.Reuse = forReusePolicy;

            _autoGenericMap[iface] = gen;
        }

        /// <summary>
        /// Every class in the assembly is filed under its own type. A class without
        /// ServiceProviderAttribute gets AlwaysCreateNew.
        /// </summary>
        public void RegisterAssembly(Assembly toRegister)
        {
            foreach (Type type in toRegister.GetTypes())
            {
                if (type.IsClass)
                {
                    ServiceProviderAttribute[] attributeList = (ServiceProviderAttribute[])(type.GetCustomAttributes(typeof(ServiceProviderAttribute), false));

                    ProviderData providerData = CreateProviderData(type, attributeList.Length > 0 ? attributeList[0] : null);

                    RegisterProviderInternal(type, providerData);

                    // When OnlySupport is set, it replaces the class's full interface list,
                    // inherited interfaces included, as the services the class is filed under.
                    if (attributeList.Length > 0 && attributeList[0].OnlySupport != null)
                    {   
                        foreach (Type service in attributeList[0].OnlySupport)
                        {
                            RegisterProviderInternal(service, providerData);
                        }
                    }
                    else
                    {
                        foreach (Type iface in type.GetInterfaces())
                        {
                            RegisterProviderInternal(iface, providerData);
                        }
                    }
                }
            }
        }

        private ProviderData CreateProviderData(Type providerType, ServiceProviderAttribute attribute)
        {
            ProviderData providerData = new ProviderData();

            providerData.ProviderType = providerType;

            providerData.Reuse = attribute == null ? ReusePolicy.AlwaysCreateNew : attribute.ReusePolicy;

            providerData.ToInject = GetMemberList(providerType);

            providerData.Constructor = GetConstructor(providerType);

            _providerMap[providerType] = providerData;

            return providerData;
        }

        /// <summary>
        /// Chooses the constructor in this order: the only one if there is just one; otherwise the
        /// first marked Injected in reflection order; otherwise the parameterless one; otherwise
        /// the first; or null if the class has none. With () and an Injected (IFoo), the IFoo
        /// constructor wins.
        /// </summary>
        private ConstructorInfo GetConstructor(Type providerType)
        {
            ConstructorInfo defaultConstructor = null;

            ConstructorInfo[] constructors = providerType.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (constructors.Length == 1)
            {
                return constructors[0];
            }

            foreach(ConstructorInfo constructor in constructors)
            {
                if (constructor.GetParameters().Length == 0)
                    defaultConstructor = constructor;

                if (constructor.GetCustomAttributes(typeof(InjectedAttribute), false).Length > 0)
                    return constructor;
            }

            if (defaultConstructor == null)
            {   
                return constructors.Length > 0 ? constructors[0] : null;
            }

            return defaultConstructor;
        }

        private void RegisterProviderInternal(Type service, ProviderData provider)
        {
            PluginRegisterProviderEventArgs args = new PluginRegisterProviderEventArgs(service, provider.ProviderType, provider.Reuse, provider.InitializeProvider);

            OnPluginRegisterProvider(args);

            if (args.Cancel) return;

            List<ProviderData> serviceProviders;

            if (!_serviceMap.TryGetValue(service, out serviceProviders))
            {
                serviceProviders = new List<ProviderData>();
                _serviceMap.Add(service, serviceProviders);
            }

            serviceProviders.Add(provider);
        }

        private void OnPluginRegisterProvider(PluginRegisterProviderEventArgs pluginArgs)
        {
            if (this.PluginRegisterProvider != null)
                this.PluginRegisterProvider(this, pluginArgs);
        }

        public T GetObject<T>()
        {
            return (T)(GetObject(typeof(T), null));
        }
        public T GetObject<T>(IDictionary<string,object> parameters)
        {
            return (T)(GetObject(typeof(T), parameters));
        }

        public object GetObject(Type service)
        {
            return GetObject(service, null);
        }

        /// <summary>
        /// The parameters map supplies constructor arguments by parameter name. It is passed down
        /// to every dependency built through a constructor, so a name like "id" matches at any
        /// depth.
        /// </summary>
        public object GetObject(Type service, IDictionary<string, object> parameters)
        {
            ProviderData provider = FindProvider(service);

            if (provider == null)
                throw new Exception("No provider registered for service " + service.FullName);

            return InternalActivate(service, provider, parameters);
        }

        /// <summary>
        /// Looks the provider up by class rather than by service, so preference rules and the
        /// auto-generic fallback don't apply. Classes added only through RegisterExistingProvider,
        /// or created by the generic fallback, are not in the map and throw.
        /// </summary>
        public object GetProvider(Type providerType, IDictionary<string, object> parameters)
        {
            ProviderData provider;

            if (!_providerMap.TryGetValue(providerType, out provider))
                throw new Exception();

            return InternalActivate(null, provider, parameters);
        }

        public object GetProvider(Type providerType)
        {
            return GetProvider(providerType, null);
        }

        /// <summary>
        /// When no provider is filed, a single-argument generic service falls back to the
        /// RegisterAutoGenericInterface map. With AutoFactoryPlugin, IFactory&lt;IFoo&gt; maps to
        /// GenericFactory&lt;IFoo&gt; only if IFoo's own provider uses AlwaysCreateNew. The built
        /// provider is then filed under IFactory&lt;IFoo&gt;, so later lookups find it directly.
        /// </summary>
        private ProviderData FindProvider(Type service)
        {
            ProviderData prov = FindProviderInternal(service);

            if (prov == null && service.IsGenericType)
            {
                Type genericDefinition = service.GetGenericTypeDefinition();

                Type[] genericArguments = service.GetGenericArguments();


                if (genericArguments.Length != 1) return null;


                AutoGenericInterface gen;

                if (!_autoGenericMap.TryGetValue(genericDefinition, out gen))
                    return null;


                ProviderData arg = FindProvider(genericArguments[0]);

                // The type argument's provider must match the registered policy; otherwise the
                // service counts as having no provider.
                if (arg == null || arg.Reuse != gen.Reuse) return null;

                prov = new ProviderData();

                prov.ProviderType = gen.Implementor.MakeGenericType(genericArguments);
                // The generated provider is always built fresh, whatever policy gated it.
                prov.Reuse = ReusePolicy.AlwaysCreateNew;
                prov.Constructor = GetConstructor(prov.ProviderType);
                prov.ToInject = GetMemberList(prov.ProviderType);

                RegisterProviderInternal(service, prov);
            }

            return prov;
        }

        /// <summary>
        /// Precedence is: the first provider that is SaveAndUseExisting with an instance already
        /// made, then the configuration's preferred type, then the first registered. With [A new
        /// each time, B shared and already created], B is chosen even if A is preferred.
        /// </summary>
        private ProviderData FindProviderInternal(Type service)
        {
            List<ProviderData> providerList;

            if (_serviceMap.TryGetValue(service, out providerList))
            {
                if (providerList == null || providerList.Count == 0) return null;

                Type preferedProvider = _config.GetPreferedProvider(service);

                ProviderData preferedFound = null;

                foreach (ProviderData provider in providerList)
                {
                    //if there is already an instance of this type, its probably what
                    //they want...
                    object exists;
                    if (provider.Reuse == ReusePolicy.SaveAndUseExisting && 
                        _exisitingProviders.TryGetValue(provider.ProviderType, out exists))
                    {
                        return provider;
                    }
                    if (provider.ProviderType == preferedProvider)
                    {
                        preferedFound = provider;
                    }
                }

                if (preferedFound != null) return preferedFound;

                return providerList[0];
            }

            return null;
        }

        private object InternalActivate(Type service, ProviderData provider, IDictionary<string, object> parameters)
        {
            object exists;

            // A shared provider that already has an instance returns it at once, with no member
            // injection and no initialize handlers.
            if (provider.Reuse == ReusePolicy.SaveAndUseExisting &&
                _exisitingProviders.TryGetValue(provider.ProviderType, out exists))
            {
                return exists;
            }

            IDictionary<Type, object> injected;

            object @object = CreateInstance(provider, out injected, parameters);

            // Stored before member injection, so an Injected member that leads back to this
            // provider gets this same object instead of failing. A constructor cycle, by contrast,
            // throws.
            if (provider.Reuse == ReusePolicy.SaveAndUseExisting)
            {
                _exisitingProviders.Add(provider.ProviderType, @object);
            }

            // Members are resolved with GetObject without the caller's parameters. Both the
            // concrete type and the declared type are recorded in injected.
            foreach (MemberInfo info in provider.ToInject)
            {
                try
                {
                    if (info is PropertyInfo)
                    {
                        PropertyInfo prop = (PropertyInfo)info;

                        object objOfType = GetObject(prop.PropertyType);

                        injected[objOfType.GetType()] = objOfType;
                        injected[prop.PropertyType] = objOfType;

                        prop.SetValue(@object, objOfType, null);
                    }
                    else if (info is FieldInfo)
                    {
                        FieldInfo field = (FieldInfo)info;

                        object objOfType = GetObject(field.FieldType);

                        injected[objOfType.GetType()] = objOfType;
                        injected[field.FieldType] = objOfType;

                        field.SetValue(@object, objOfType);
                    }
                }
                catch (Exception ex)
                {
                    // A half-built shared instance is not kept, so a later request tries again.
                    _exisitingProviders.Remove(provider.ProviderType);
                    throw new Exception("Error while setting member " + info.Name + " of type " + provider.ProviderType.FullName + " (service " + (service != null ? service.FullName : null) + "), check InnerException for details", ex);
                }
            }

            // Runs after all members are set, once per handler. Each handler gets the instance and
            // the map of its constructor and member dependencies.
            foreach(EventHandler<PluginInitializeProviderEventArgs> handler in provider.InitializeProvider)
            {
                PluginInitializeProviderEventArgs eventArgs = new PluginInitializeProviderEventArgs();

                eventArgs.NewProvider = @object;
                eventArgs.InjectedProviders = injected;

                handler(this, eventArgs);
            }

            return @object;
        }

        /// <summary>
        /// _creating holds the providers whose constructor arguments are being built. Say A's
        /// constructor needs B and B's needs A: building A adds A, and resolving B reaches A again
        /// and throws, wrapped in the parameter error messages. The finally block clears the mark
        /// even on failure.
        /// </summary>
        private object CreateInstance(ProviderData provider, out IDictionary<Type, object> injected, IDictionary<string, object> parameterValues)
        {
            injected = new Dictionary<Type, object>();

            if (_creating.ContainsKey(provider))
                throw new Exception("Service provider circular dependency detected");

            _creating.Add(provider, null);

            try
            {

                ParameterInfo[] parameters = provider.Constructor.GetParameters();


                object[] invokeParms = new object[parameters.Length];

                for (int i = 0; i < parameters.Length; i++)
                {
                    object explicitValue;
                    // An explicit value wins even when it is null, and it is not recorded in
                    // injected.
                    if (parameterValues != null && parameterValues.TryGetValue(parameters[i].Name, out explicitValue))
                    {
                        invokeParms[i] = explicitValue;
                    }
                    else
                    {
                        try
                        {
                            invokeParms[i] = this.GetObject(parameters[i].ParameterType, parameterValues);
                            injected[invokeParms[i].GetType()] = invokeParms[i];
                            injected[parameters[i].ParameterType] = invokeParms[i];
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Can't get value for parameter " + parameters[i].Name + " of the constructor for type " + provider.ProviderType.FullName + " see InnerException for details", ex);
                        }
                    }
                }

                try
                {
                    return provider.Constructor.Invoke(invokeParms);
                }
                catch (Exception ex)
                {
                    throw new Exception("Exception while creating " + provider.ProviderType.FullName + " see InnerException for details", ex);
                }
            }
            finally
            {
                _creating.Remove(provider);
            }
        }

        /// <summary>
        /// Gathers properties, then fields, that carry InjectedAttribute directly or by
        /// inheritance. Member injection follows this order.
        /// </summary>
        private List<MemberInfo> GetMemberList(Type toCreate)
        {
            List<MemberInfo> infoList = new List<MemberInfo>();

            MemberInfo[] props = toCreate.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

            foreach (MemberInfo info in props)
            {
                if (info.GetCustomAttributes(typeof(InjectedAttribute), true).Length > 0)
                {
                    infoList.Add(info);
                }
            }

            MemberInfo[] fields = toCreate.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);

            foreach (MemberInfo info in fields)
            {
                if (info.GetCustomAttributes(typeof(InjectedAttribute), true).Length > 0)
                {
                    infoList.Add(info);
                }
            }

            return infoList;
        }

        /// <summary>
        /// Activates every provider filed under the service, in registration order, skipping the
        /// preference rules and the auto-generic fallback. An unknown service gives an empty list,
        /// and shared providers contribute their existing instance.
        /// </summary>
        public IList<object> ActivateAll(Type service, IDictionary<string,object> parameters)
        {
            List<ProviderData> providerList;

            if (!_serviceMap.TryGetValue(service, out providerList)) return new List<object>();

            List<object> allInstances = new List<object>();

            foreach (ProviderData provider in providerList)
            {
                allInstances.Add(InternalActivate(service, provider, parameters));
            }

            return allInstances;
        }

        public IList<object> ActivateAll(Type service)
        {
            return ActivateAll(service, null);
        }

        public IList<T> ActivateAll<T>()
        {
            return ActivateAll<T>(null);
        }

        public IList<T> ActivateAll<T>(IDictionary<string, object> parameters)
        {
            IList<object> allInstances = ActivateAll(typeof(T), parameters);

            List<T> retVal = new List<T>(allInstances.Count);

            // The foreach casts each instance to T, so an instance that isn't a T throws
            // InvalidCastException.
            foreach (T instance in allInstances)
            {
                retVal.Add(instance);
            }

            return retVal;
        }
        
        public void AddPlugin(IContainerPlugin plugin)
        {
            plugin.Initialize(this);
        }

        /// <summary>
        /// Never creates anything. It returns the shared instance only if FindProvider's choice
        /// already has one, and null otherwise. The lookup can still file an auto-generic provider
        /// as a side effect.
        /// </summary>
        public object GetProviderIfActive(Type service)
        {
            ProviderData providerData = FindProvider(service);

            if (providerData == null) return null;

            object provider;
            if (_exisitingProviders.TryGetValue(providerData.ProviderType, out provider))
                return provider;

            return null;
        }
    }
}
