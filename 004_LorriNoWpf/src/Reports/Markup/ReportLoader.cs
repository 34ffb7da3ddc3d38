/*
 * Builds a tree of ReportVisual components from XML. Each element name is resolved to a type in
 * the Components namespace, instantiated and attached to its parent and the root Report.
 * Attributes either become bindings (when they contain '$') or are parsed into property values.
 * Child elements go into the property marked with MarkupChildrenAttribute. Without one, each child
 * element names a property, and that element's contents are the components assigned to it. Loading
 * is depth-first, passing the root down.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LorriNo.Wpf.Reports.Components;
using System.Xml;
using System.Collections;

namespace LorriNo.Wpf.Reports.Markup
{
    public class ReportLoader
    {
        public Report LoadReport(XmlDocument source)
        {
            // The document element must load as a Report, or the cast throws InvalidCastException.
            return (Report)Load(source, null, null);
        }
        public ReportVisual Load(XmlDocument source, Report report, ReportVisual loadInto)
        {
            return LoadNode(source.DocumentElement, report, loadInto);
        }
        private ReportVisual LoadNode(XmlElement node, Report root, ReportVisual parent)
        {
            var compType = FindComponentType(node.LocalName);
            if (compType == null)
                throw new ReportMarkupException("Report Component Type \"" + node.LocalName + "\" Not Found");
            ReportVisual comp = (ReportVisual)Activator.CreateInstance(compType);
            // The first Report created becomes the root for all of its descendants. SetParent runs
            // before any property is set.
            if (root == null && comp is Report)
                root = (Report)comp;
            comp.SetParent(parent, root);
            PropertyInfo childrenProperty = null;
            Dictionary<String, PropertyInfo> properties = new Dictionary<string, PropertyInfo>();

            foreach (var property in compType.GetProperties())
            {
                // If several properties carry the attribute, the last one found is used.
                if (property.GetCustomAttributes(typeof (MarkupChildrenAttribute), false).Length > 0)
                {
                    childrenProperty = property;
                }
                else
                {
                    properties.Add(property.Name, property);
                }
            }
            foreach (XmlAttribute attrib in node.Attributes)
            {
                PropertyInfo prop = null;
                // Attribute names must match property names exactly.
                if (!properties.TryGetValue(attrib.Name, out prop))
                    throw new Exception("Component \"" + node.LocalName + "\" doesn't have property \"" + attrib.Name + "\"");
                // Any '$' stores the text as a binding to resolve later; otherwise the value is
                // parsed now.
                if (attrib.InnerText.Contains("$"))
                {
                    comp.AddBinding(prop, attrib.InnerText);
                }
                else
                {
                    comp.LoadFromString(prop, attrib.InnerText);
                }
            }
            if (childrenProperty != null)
            {
                LoadChildNodes(comp, childrenProperty, node.ChildNodes, root);
            }
            else
            {
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.NodeType == XmlNodeType.Element)
                    {
                        // The element name selects a property. For example,
                        // <XYChart><Item><XYChartItem …/></Item></XYChart> sets Item. An unknown
                        // name throws KeyNotFoundException.
                        LoadChildNodes(comp, properties[childNode.Name], childNode.ChildNodes, root);
                    }
                }
            }
            return comp;
        }
        private void LoadChildNodes(ReportVisual comp, PropertyInfo childrenProperty, XmlNodeList ChildNodes, Report root)
        {
            List<ReportVisual> childs = new List<ReportVisual>();
            foreach (XmlNode childNode in ChildNodes)
            {
                if(childNode.NodeType == XmlNodeType.Element)
                    childs.Add(LoadNode((XmlElement)childNode, root, comp));
            }
            // A property with no element children is left untouched.
            if (childs.Count == 0)
                return;
            // A property typed as a single ReportVisual takes exactly one child. Any other
            // property's current value is cast to IList and appended to, so the component must
            // already hold the list.
            if (childrenProperty.PropertyType == typeof(ReportVisual) || childrenProperty.PropertyType.IsSubclassOf(typeof(ReportVisual)))
            {
                if (childs.Count != 1)
                    throw new Exception("only one child allowed");
                childrenProperty.SetValue(comp, childs[0], null);
                return;
            }
            IList list = (IList)childrenProperty.GetValue(comp, null);
            foreach (var child in childs)
            {
                list.Add(child);

            }
        }
        private Type FindComponentType(string typeName)
        {
            // Type.GetType searches the calling assembly and mscorlib and returns null when
            // nothing matches, which LoadNode turns into a markup error.
            return Type.GetType("LorriNo.Wpf.Reports.Components." + typeName);
        }

    }
}
