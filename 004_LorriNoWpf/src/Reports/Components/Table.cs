/*
 * Renders RowData as rows that alternate between the Odd and Even templates, with headers and
 * footers that differ between the first page and later ones, and splits across pages. The index of
 * the next row is stored against the RowData list through the section's data-context positions.
 * Rendering draws the header, then as many rows as fit above the footer, then the footer, and
 * saves the index so the next page continues. MeasureCore, RenderCore and ShouldSkipRender repeat
 * the same fit checks, so a change to one usually needs the same change in the others. An empty
 * list with an Empty visual shows only that visual.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using LorriNo.Wpf.Reports.AbstractGraphics;
using LorriNo.Wpf.Reports.Renderer;

namespace LorriNo.Wpf.Reports.Components
{
    public class Table : ReportVisual
    {
        private ReportVisual _empty;
        private ReportVisual _firstHeader;
        private ReportVisual _header;
        private ReportVisual _odd;
        private ReportVisual _even;
        private ReportVisual _footer;
        private ReportVisual _lastFooter;

        /// <summary>
        /// Row templates are reused: each row sets the template's DataContext to its item and
        /// rebinds it before measuring or drawing.
        /// </summary>
        private IList _rowData = new List<object>();

        public Table()
        {}

        public ReportVisual Empty
        {
            get { return _empty; }
            set { _empty = value; }
        }

        public ReportVisual FirstHeader 
        {
            get { return _firstHeader; }
            set { _firstHeader = value; }
        }

        public ReportVisual Header 
        {
            get { return _header; }
            set { _header = value; }
        }

        public ReportVisual Odd
        {
            get { return _odd; }
            set { _odd = value;}
        }

        public ReportVisual Even
        {
            get { return _even; }
            set { _even = value; }
        }

        public ReportVisual Footer
        {
            get { return _footer; }
            set { _footer = value; }
        }

        public ReportVisual LastFooter
        {
            get { return _lastFooter; }
            set { _lastFooter = value; }
        }

        public ReportVisual AllHeaders
        {
            set { Header = value; FirstHeader = value; }
        }

        public ReportVisual AllFooters
        {
            set { Footer = value; LastFooter = value; }
        }

        public ReportVisual AllRows
        {
            set { Odd = value; Even = value; }
        }

        public IList RowData
        {
            get { return _rowData; }
            set 
            {
                if (value == null)
                    _rowData = new List<object>();
                else
                    _rowData = value;
            }
        }

        public override bool HasMoreData
        {
            get 
            {
                // The position is keyed by the RowData list object itself, so assigning a new list
                // starts again from row 0.
                int pos = GetDataContextPosition(this, this.RowData);
                return pos < _rowData.Count; 
            }
        }

        public override Size MeasureCore(double maxWidth)
        {
            int pos = GetDataContextPosition(this, this.RowData);

            if (_rowData.Count == 0 && _empty != null)
            {
                return _empty.Measure(maxWidth);
            }

            Size result = new Size(0, 0);
            // Position 0 uses FirstHeader and any later position uses Header.
            if (pos == 0 && _firstHeader != null)
                result = _firstHeader.Measure(maxWidth);

            if (pos != 0 && _header != null)
                result = _header.Measure(maxWidth);

            for (int i = pos; i < _rowData.Count; i++)
            {
                // Rows are counted from 0, so the first row (index 0) uses Odd and the second uses
                // Even.
                ReportVisual visual = (i & 1) == 0 ? _odd : _even;
                visual.DataContext = _rowData[i];
                visual.DataBind();

                Size size = visual.Measure(maxWidth);
                result.Height = result.Height + size.Height;
                result.Width = Math.Max(size.Width, result.Width);
            }
            // The measured total always includes LastFooter, since it describes all remaining rows
            // drawn at once.
            if (_lastFooter != null)
            {
                Size size = _lastFooter.Measure(maxWidth);
                result.Height = result.Height + size.Height;
                result.Width = Math.Max(size.Width, result.Width);
            }
            return result;
        }

        public override Size RenderCore(IDrawingContext dc, Rect drawingArea)
        {
            int pos = GetDataContextPosition(this, this.RowData);

            if (_rowData.Count == 0 && _empty != null)
            {
                _empty.Render(dc, drawingArea);
                return new Size(0,0);
            }

            Size totalSize = MeasureCore(drawingArea.Width);


            // If the remaining rows plus the last footer do not fit, this is not the last page, so
            // the ordinary Footer is used and LastFooter waits for the page where everything fits.
            // For example, 500 units of remaining table in a 300-unit area picks Footer.
            ReportVisual localFooter = totalSize.Height > drawingArea.Height ? _footer : _lastFooter;

            Size footerSize = new Size(0, 0);
            if (localFooter != null)
                footerSize = localFooter.Measure(drawingArea.Width);

            ReportVisual header = pos == 0 ? _firstHeader : _header;
            Size headerSize = new Size(0, 0);

            if (header != null)
                headerSize = header.Measure(drawingArea.Width);

            // Returning zero size without saving a position leaves the same rows to be tried on
            // the next page; this happens when header and footer alone do not fit, or when they do
            // not fit together with the next row and that row cannot split.
            if (footerSize.Height + headerSize.Height > drawingArea.Height)
                return new Size(0, 0);

            ReportVisual rowVisual = null;
            Size rowSize = new Size(0,0);
            if (pos < _rowData.Count)
            {
                rowVisual = (pos & 1) == 0 ? _odd : _even;
                rowVisual.DataContext = _rowData[pos];
                rowVisual.DataBind();
                rowSize = rowVisual.Measure(drawingArea.Width);
            }

            if (headerSize.Height + footerSize.Height + rowSize.Height > drawingArea.Height)
            {
                if (!rowVisual.RenderAnyway)
                    return new Size(0, 0);
            }

            double renderedHeight = 0;

            if (header != null)
            {
                header.Render(dc, new Rect(drawingArea.Left, drawingArea.Top, drawingArea.Width, headerSize.Height));
                renderedHeight = headerSize.Height;
            }

            for (; pos < _rowData.Count; pos++)
            {
                // Progress is the share of rows already passed, so row 25 of 100 reports 25
                // percent; a false answer aborts the whole render.
                if (!ReportProgress((100 * pos) / _rowData.Count))
                    throw new CancelRenderException();


                ReportVisual visual = (pos & 1) == 0 ? _odd : _even;
                visual.DataContext = _rowData[pos];
                visual.DataBind();

                Size size = visual.Measure(drawingArea.Width);

                // A 0.1 tolerance keeps rounding in measured heights from pushing the last fitting
                // row to the next page. A row that can split is drawn in the space left above the
                // footer, and the loop stops without advancing, so that row continues on the next
                // page.
                if (size.Height + footerSize.Height + renderedHeight > drawingArea.Height + 0.1)
                {
                    if (visual.RenderAnyway)
                    {
                        renderedHeight += visual.Render(dc, new Rect(drawingArea.Left, drawingArea.Top + renderedHeight,
                            drawingArea.Width, drawingArea.Height - renderedHeight - footerSize.Height)).Height;
                    }
                    break;
                }

                visual.Render(dc, new Rect(drawingArea.Left, drawingArea.Top + renderedHeight,
                    drawingArea.Width, size.Height));
                renderedHeight += size.Height;
            }

            if (localFooter != null)
            {
                // The footer is pinned to the bottom of the area rather than placed right after
                // the last row.
                localFooter.Render(dc,
                    new Rect(drawingArea.Left, drawingArea.Bottom - footerSize.Height,
                        drawingArea.Width, footerSize.Height));
            }

            SetDataContextPosition(this, this.RowData, pos);

            // Reports the whole area as used, whatever number of rows was drawn.
            return new Size(drawingArea.Width, drawingArea.Height);
        }

        protected override void DataBindChildren()
        {
            // Odd and Even are left out because each row binds them with its own data.
            ReportVisual[] visuals = new ReportVisual[] { _empty, _firstHeader, _header, _footer, _lastFooter };
            foreach (ReportVisual visual in visuals)
            {
                if (visual != null)
                    visual.DataBind();
            }
        }

        public override bool RenderAnyway
        {
            get
            {
                // Always true, so a parent stack gives the table leftover space to fill and split
                // into instead of moving it whole to the next page.
                return true;
            }
        }

        public override bool ShouldSkipRender(Size availableSize)
        {
            // Answers true where RenderCore would draw nothing, using the same header, footer and
            // first-row checks against the available size; it draws nothing and saves no position,
            // but it does rebind the first row template.
            int pos = GetDataContextPosition(this, this.RowData);

            if (_rowData.Count == 0 && _empty != null)
            {
                return _empty.ShouldSkipRender(availableSize);
            }

            Size totalSize = MeasureCore(availableSize.Width);


            ReportVisual localFooter = totalSize.Height > availableSize.Height ? _footer : _lastFooter;

            Size footerSize = new Size(0, 0);
            if (localFooter != null)
                footerSize = localFooter.Measure(availableSize.Width);

            ReportVisual header = pos == 0 ? _firstHeader : _header;
            Size headerSize = new Size(0, 0);

            if (header != null)
                headerSize = header.Measure(availableSize.Width);

            if (footerSize.Height + headerSize.Height > availableSize.Height)
                return true;

            ReportVisual rowVisual = null;
            Size rowSize = new Size(0, 0);
            if (pos < _rowData.Count)
            {
                rowVisual = (pos & 1) == 0 ? _odd : _even;
                rowVisual.DataContext = _rowData[pos];
                rowVisual.DataBind();
                rowSize = rowVisual.Measure(availableSize.Width);
            }

            if (headerSize.Height + footerSize.Height + rowSize.Height > availableSize.Height)
            {
                if (!rowVisual.RenderAnyway)
                    return true;
            }

            return false;
        }

        protected override bool ReportProgress(double percent, bool me)
        {
            if (!me)
            {
                int pos = GetDataContextPosition(this, RowData);

                // A progress value coming from inside a row is scaled into that row's slice of the
                // whole table: at row 2 of 4 with the row reporting 50, the result is 100 * (0.5 +
                // 0.25 * 0.5) = 62.5.
                percent = 100 * (pos / (double)_rowData.Count + (1 / (double)_rowData.Count) * (percent / 100));
            }
            return base.ReportProgress(percent, me);
        }

    }
}
