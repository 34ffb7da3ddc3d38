/*
 * Keeps settings in one XML file, loaded once in the constructor, with each setting stored as a
 * child element of the named root element. Reads return an empty string when allowExternal is
 * false or the element is absent. Each changed write updates the in-memory document and saves the
 * whole file immediately.
 */
namespace MultiTimer.ConfigProviders
{
    using System;
    using System.Xml;
    using System.Xml.XPath;

    internal class XmlConfigProvider : IConfigProvider
    {
        private XmlDocument _externalStorage;
        private string _rootElementName;
        private string _fileName;

        public XmlConfigProvider(string fileName, string rootElementName)
        {
            _fileName = fileName;
            _rootElementName = rootElementName;
            _externalStorage = new XmlDocument();
            // With no resolver, loading does not fetch external resources such as DTDs or
            // entities.
            _externalStorage.XmlResolver = null;
            _externalStorage.Load(fileName);
        }

        public string ReadValue(string valueName, bool allowExternal)
        {
            if (!allowExternal) return string.Empty;
            XPathNavigator navigator = _externalStorage.CreateNavigator();
            // valueName is placed unescaped into the XPath expression, so it must be a plain
            // element name.
            navigator = navigator.SelectSingleNode("/" + _rootElementName + "/" + valueName);
            if (navigator == null) return string.Empty;
            // Returns the text, as WriteValue sets it.
            return navigator.Value;
        }

        public void WriteValue(string valueName, string value, ConfigurationLocation location, bool allowExternal)
        {
            var current = ReadValue(valueName, allowExternal);
            // Unchanged values return before the portable-mode check, so writing "" with
            // allowExternal false reads "", matches, and does not throw.
            if (value == current) return;
            if (!allowExternal)
                throw new Exception("Can't write \"" + valueName + "\" in portable mode");

            // A missing setting element is created under the root; the root element must already
            // exist in the file.
            XmlNode node = _externalStorage.SelectSingleNode("/" + _rootElementName + "/" + valueName);
            if (node == null)
            {
                XmlNode root = _externalStorage.SelectSingleNode("/" + _rootElementName);
                node = _externalStorage.CreateElement(valueName);
                root.AppendChild(node);
            }
            node.InnerText = value;
            _externalStorage.Save(_fileName);
        }
    }
}
