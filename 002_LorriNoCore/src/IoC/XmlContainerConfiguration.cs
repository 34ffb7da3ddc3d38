/*
 * Reads container settings from an XmlDocument, computing every list once in the constructor
 * through XPath queries on the Config root. Assembly names are matched first against assemblies
 * already loaded in the AppDomain, by simple or full name, and are loaded only if missing. Plugin
 * types are resolved with Type.GetType, and both plugin lists follow the document's element order.
 * GetPreferedProvider and GetParametersFor always return null, whatever the type.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;

namespace LorriNo.Core.IoC
{
    public partial class XmlContainerConfiguration : IContainerConfiguration
    {
        private IList<Type> _preRegisterPluginTypes;
        private IList<Assembly> _assembliesToRegister;
        private IList<Type> _postRegisterPluginTypes;

        private bool _autoRegisterAssemblies;

        public XmlContainerConfiguration(XmlDocument xml)
        {
            // Only the presence of the auto attribute counts, so auto="false" also yields true.
            _autoRegisterAssemblies = xml.SelectSingleNode("Config/Assemblies/@auto") != null;
            _assembliesToRegister = LoadAsseblies(xml, "Config/Assemblies/Assembly/@name");
            _preRegisterPluginTypes = LoadTypes(xml, "Config/PreRegisterPlugins/Plugin/@type");
            _postRegisterPluginTypes = LoadTypes(xml, "Config/PluginsViaGetObject/Plugin/@type");
        }

        private IList<Type> LoadTypes(XmlDocument xml, string xpath)
        {
            var res = new List<Type>();
            foreach (XmlNode node in xml.SelectNodes(xpath))
            {
                // InnerText of an attribute node is its value, and Type.GetType returns null for a
                // name it cannot resolve, so the list can hold nulls.
                res.Add(Type.GetType(node.InnerText));
            }
            return res;
        }

        private IList<Assembly> LoadAsseblies(XmlDocument xml, string xpath)
        {
            // Each loaded assembly is keyed by both its simple name and its full display name, so
            // either form in the XML matches; a later assembly with the same name overwrites an
            // earlier one.
            Dictionary<string, Assembly> asmCache = new Dictionary<string, Assembly>();

            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                asmCache[asm.GetName().Name] = asm;
                asmCache[asm.GetName().FullName] = asm;
            }
            

            List<Assembly> res = new List<Assembly>();
            foreach (XmlNode node in xml.SelectNodes(xpath))
            {
                string name = node.InnerText;
				
                Assembly asm;

                if (!asmCache.TryGetValue(name, out asm))
                {
                    // Assembly.Load throws if the name cannot be found, which aborts the
                    // constructor.
                    asm = Assembly.Load(name);
                }
                res.Add(asm);
            }

            return res;
        }

        public IList<Type> PreRegisterPluginTypes
        {
            get { return _preRegisterPluginTypes; }
        }

        public IList<Assembly> AssembliesToRegister
        {
            get { return _assembliesToRegister; }
        }

        public IList<Type> PluginsViaGetObject
        {
            get { return _postRegisterPluginTypes;  }
        }

        public Type GetPreferedProvider(Type service)
        {
            return null;
        }

        public IDictionary<string, object> GetParametersFor(Type serviceOrProvider)
        {
            return null;
        }


        public bool AutoRegisterAssemblies
        {
            get { return _autoRegisterAssemblies;  }
        }
    }
}
