/*
 * Marks the property that ReportLoader fills with a component's child elements.
 */
using System;

namespace LorriNo.Wpf.Reports.Markup
{
    public class MarkupChildrenAttribute:Attribute
    {
    }
}
