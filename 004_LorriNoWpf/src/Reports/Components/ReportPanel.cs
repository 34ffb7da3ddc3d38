/*
 * Base for visuals that hold an ordered list of child visuals, declared as their markup children.
 * Binding a panel binds each child in order unless AutoBindChildren is false, which lets a
 * container such as the repeater supply children that bind themselves when read. Measuring and
 * rendering are left to subclasses.
 */
using System.Collections.Generic;
using System.Windows;

using LorriNo.Wpf.Reports.AbstractGraphics;
using LorriNo.Wpf.Reports.Markup;

namespace LorriNo.Wpf.Reports.Components
{
    public abstract class ReportPanel : ReportVisual
    {
        private bool _autoBindChildren = true;
        private IList<ReportVisual> _children = new List<ReportVisual>();

        public bool AutoBindChildren
        {
            get { return _autoBindChildren; }
            set { _autoBindChildren = value; }
        }

        [MarkupChildren]
        public IList<ReportVisual> Children
        {
            get { return _children; }
            set { _children = value; }
        }

        protected override void DataBindChildren()
        {
            if (_autoBindChildren)
            {
                foreach (var visual in _children)
                {
                    visual.DataBind();
                }
            }
        }
    }
}
