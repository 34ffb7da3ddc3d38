/*
 * Repeats one Content template for every item of ForEach, with an optional Header before it and
 * Footer after it, by giving a panel a virtual child list. That list, DataBoundContents, returns
 * the same Content object for every item index, setting its DataContext to that item and binding
 * it just before returning it, so only one item's data is live at a time. Layout, rendering and
 * paging are left to the panel, which becomes a Stack when the repeater gets a parent and no panel
 * was set. DataBindChildren binds the header and footer itself and turns off the panel's automatic
 * binding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using LorriNo.Wpf.Reports.AbstractGraphics;
using LorriNo.Wpf.Reports.DataAccess;
using LorriNo.Wpf.Reports.Renderer;

namespace LorriNo.Wpf.Reports.Components
{
    public class Repeater : ReportVisual
    {
        private ReportVisual _header;
        private ReportVisual _footer;
        private ReportVisual _content;
        private ReportPanel _itemsPanel;

        private IList _forEach = new List<object>();

        /// <summary>
        /// Read-only view whose positions run header (if any), then one slot per ForEach item, then
        /// footer (if any). Every mutating or searching member throws InvalidOperationException, so
        /// only Count, the indexer and enumeration work.
        /// </summary>
        class DataBoundContents : IList<ReportVisual>
        {
            private Repeater _owner;

            public DataBoundContents(Repeater owner)
            {
                _owner = owner;
            }

            #region IList<ReportVisual> Members

            public int IndexOf(ReportVisual item)
            {
                throw new InvalidOperationException();
            }

            public void Insert(int index, ReportVisual item)
            {
                throw new InvalidOperationException();
            }

            public void RemoveAt(int index)
            {
                throw new InvalidOperationException();
            }

            public ReportVisual this[int index]
            {
                // With a header, three items and a footer, Count is 5: index 0 is the header,
                // indexes 1 to 3 map to items 0 to 2, and index 4 is the footer. Without a header
                // the offset disappears and index 3 is the footer. Reading an item index rebinds
                // the shared Content, so a visual fetched earlier now shows the latest item's
                // data.
                get
                {
                    if (index == 0 && _owner._header != null)
                        return _owner._header;

                    if (_owner._header != null && index <= _owner._forEach.Count)
                    {
                        _owner._content.DataContext = _owner._forEach[index - 1];
                        _owner._content.DataBind();
                        return _owner._content;
                    }
                    if (_owner._header != null && index > _owner._forEach.Count)
                        return _owner._footer;
                    if (_owner._header == null && index >= _owner._forEach.Count)
                        return _owner._footer;

                    _owner._content.DataContext = _owner._forEach[index];
                    _owner._content.DataBind();
                    return _owner._content;
                }
                set
                {
                    throw new InvalidOperationException();
                }
            }

            #endregion

            #region ICollection<ReportVisual> Members

            public void Add(ReportVisual item)
            {
                throw new InvalidOperationException();
            }

            public void Clear()
            {
                throw new InvalidOperationException();
            }

            public bool Contains(ReportVisual item)
            {
                throw new InvalidOperationException();
            }

            public void CopyTo(ReportVisual[] array, int arrayIndex)
            {
                throw new InvalidOperationException();
            }

            public int Count
            {
                // A non-null header and a non-null footer each add one slot; with an empty
                // ForEach, Count is just those slots.
                get { return _owner._forEach.Count + (_owner._header == null ? 0 : 1) + (_owner._footer == null ? 0 : 1); }
            }

            public bool IsReadOnly
            {
                get { return true; }
            }

            public bool Remove(ReportVisual item)
            {
                throw new InvalidOperationException();
            }

            #endregion

            #region IEnumerable<ReportVisual> Members

            public IEnumerator<ReportVisual> GetEnumerator()
            {
                // Enumeration goes through the indexer, so iterating rebinds Content once per item
                // as a side effect.
                for (int i = 0; i < Count; i++)
                {
                    yield return this[i];
                }
            }

            #endregion

            #region IEnumerable Members

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            #endregion
        }
        
        public Repeater()
        {}

        protected override void OnSetParent()
        {
            base.OnSetParent();

            // A Panel assigned before the parent was set is kept; otherwise a Stack is created and
            // parented to this repeater and its Report.
            if (_itemsPanel == null)
            {
                Panel = new Stack();
                _itemsPanel.SetParent(this, Report);
            }

        }

        public IList ForEach
        {
            get { return _forEach; }
            set
            {
                // Null becomes an empty list, so Count and the indexer never see null.
                if (value == null)
                    _forEach = new List<object>();
                else
                    _forEach = value;
            }
        }

        public ReportVisual Header
        {
            get { return _header; }
            set { _header = value; }
        }

        public ReportVisual Footer
        {
            get { return _footer; }
            set { _footer = value; }
        }

        public ReportVisual Content
        {
            get { return _content; }
            set { _content = value; }
        }

        public ReportPanel Panel
        {
            get { return _itemsPanel; }
            set
            {
                _itemsPanel = value;
                // Setting Panel replaces that panel's Children with the data-bound view, so any
                // children it already had are dropped.
                _itemsPanel.Children = new DataBoundContents(this);
            }
        }

        public override Size MeasureCore(double maxWidth)
        {
            return _itemsPanel.Measure(maxWidth);
        }

        public override Size RenderCore(IDrawingContext dc, Rect drawingArea)
        {
            return _itemsPanel.Render(dc, drawingArea);
        }

        protected override void DataBindChildren()
        {
            if (_header != null)
                _header.DataBind();
            if (_footer != null)
                _footer.DataBind();

            // Automatic binding is turned off before the panel is bound, so the panel does not
            // bind each child; item children are bound as they are read through the indexer.
            _itemsPanel.AutoBindChildren = false;
            _itemsPanel.DataBind();  
        }

        public override bool HasMoreData
        {
            get
            {
                return _itemsPanel.HasMoreData;
            }
        }

        public override bool RenderAnyway
        {
            get { return _itemsPanel.RenderAnyway; }
        }
    }
}
