/*
 * Loads an XML document from a WPF application resource and hands it to the base XML container
 * configuration.
 */
using System;
using System.Windows;
using System.Xml;
using LorriNo.Core.IoC;

namespace LorriNo.Wpf.IoC
{
    /// <summary>
    /// A container configuration read from an application resource, e.g. /Config/Container.xml.
    /// </summary>
    public class XmlResourceContainerConfiguration : XmlContainerConfiguration
    {
        public XmlResourceContainerConfiguration(Uri resource)
            : base(Load(resource))
        {
        }

        private static XmlDocument Load(Uri resource)
        {
            XmlDocument xml = new XmlDocument();
            // The resource stream is disposed as soon as the document has been loaded from it.
            using (var stream = Application.GetResourceStream(resource).Stream)
            {
                xml.Load(stream);
            }
            return xml;
        }
    }
}
