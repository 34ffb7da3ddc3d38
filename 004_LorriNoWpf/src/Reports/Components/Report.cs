/*
 * Top-level report that lays out one page at a time and serves as the name table for binding
 * expressions. RenderPage stacks visible header sections down from the top and footer sections up
 * from the bottom, then gives the band left between them to the content section, whose HasMoreData
 * decides whether another page follows. Reset clears the content section's positions and sets the
 * page number to zero, and each RenderPage call then advances the page number. The report itself
 * cannot be measured, rendered or bound as an ordinary visual; those overrides throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using LorriNo.Wpf.Reports.AbstractGraphics;
using LorriNo.Wpf.Reports.DataAccess;
using LorriNo.Wpf.Reports.Globalization;
using LorriNo.Wpf.Reports.Renderer;

namespace LorriNo.Wpf.Reports.Components
{
    public class Report : ReportVisual, INamespace
    {
        private List<ReportSection> _headers = new List<ReportSection>();
        private List<ReportSection> _footers = new List<ReportSection>();
        private ReportSection _content;

        /// <summary>
        /// Name lookup table that starts with the report itself under "Report"; adding a name
        /// already present throws from Dictionary.Add.
        /// </summary>
        private Dictionary<string, Object> _namedObjects = new Dictionary<string, object>();

        private int _currentPageNumber = 0;
        private int _pageCount = 0;
        /// <summary>
        /// Set once anything reads PageCount, so a caller can tell that the total page count was
        /// used.
        /// </summary>
        private bool _pageCountRequired = false;

        private Size _printableSize;
        private bool _hasMoreData;
        /// <summary>
        /// Captured once when the report object is built, so every page shows the same print time.
        /// </summary>
        private DateTime _reportTime = ReportGlobalization.Provider.LocalNow;

        private ReportRenderer _renderer;

        public IList<ReportSection> Headers
        {
            get { return _headers; }
        }

        public IList<ReportSection> Footers
        {
            get { return _footers; }
        }

        public ReportSection Content
        {
            get { return _content; }
            set { _content = value; }
        }

        public Report()
        {
            BindingParser = new ExpandBindingData(this);
            _namedObjects.Add("Report", this);
        }

        public int CurrentPageNumber
        {
            get { return _currentPageNumber; }
        }
         
        public int PageCount
        {
            get
            {
                // Reading marks the count as needed; the value is the highest page number rendered
                // so far, so during a first pass it can be lower than the final total.
                _pageCountRequired = true;
                return _pageCount;
            }
        }

        public bool PageCountRequired
        {
            get { return _pageCountRequired; }
        }

        public Size PrintableSize
        {
            get { return _printableSize; }
            set { _printableSize = value; }
        }

        public DateTime PrintTime
        {
            get { return _reportTime; }
        }

        public void AddNamedObject(string name, object value)
        {
            _namedObjects.Add(name, value);
        }

        public void Reset()
        {
            // Only the content section's saved positions are cleared here; headers and footers are
            // reset on each page in RenderPage.
            if (_content != null)
                _content.Reset();
            _currentPageNumber = 0;
            _hasMoreData = true;
        }

        public override bool HasMoreData
        {
            get { return _hasMoreData; }
        }

        public void RenderPage(ReportRenderer renderer, IDrawingContext dc)
        {
            _renderer = renderer;
            _currentPageNumber++;
            // Keeps the largest page number seen, so a second pass after Reset still reports the
            // total reached by the first pass.
            _pageCount = Math.Max(_pageCount, _currentPageNumber);

            double top = 0;
            double bottom = _printableSize.Height;

            foreach (ReportSection header in _headers)
            {
                // Header positions are cleared on each page, so repeated headers start again from
                // their first element.
                header.Reset();
                if (header.IsVisible)
                {
                    header.DataBind();
                    Size size = header.Measure(_printableSize.Width);
                    header.Render(dc, new Rect(0, top, _printableSize.Width, size.Height));
                    top += size.Height;
                }
            }

            // Footers are placed bottom-up in list order, so the first footer sits at the very
            // bottom and later ones sit above it. On a 1000-unit page with a 50-unit header and
            // two 30-unit footers, content gets the band from 50 to 940.
            foreach (ReportSection footer in _footers)
            {
                footer.Reset();
                if (footer.IsVisible)
                {
                    footer.DataBind();
                    Size size = footer.Measure(_printableSize.Width);
                    footer.Render(dc, new Rect(0, bottom - size.Height, _printableSize.Width, size.Height));
                    bottom -= size.Height;
                }
            }

            if (_content != null)
            {
                _content.DataBind();
                _content.Render(dc, new Rect(0, top, _printableSize.Width, bottom - top));
                // The content section is not reset here, so its saved positions carry over and the
                // next page resumes where this one stopped.
                _hasMoreData = _content.HasMoreData;
            }
            else
                _hasMoreData = false;
            
            _renderer = null;
        }

        public override Size MeasureCore(double maxWidth)
        {
            throw new InvalidOperationException();
        }

        public override Size RenderCore(IDrawingContext dc, Rect drawingArea)
        {
            throw new InvalidOperationException();
        }

        protected override void DataBindChildren()
        {
            throw new InvalidOperationException();
        }


        public override bool RenderAnyway
        {
            get { return false; }
        }

        #region INamespace Members

        /// <summary>
        /// An unknown name yields null rather than throwing.
        /// </summary>
        public object GetNamedObject(string dataObjectName)
        {
            object dataObject;
            this._namedObjects.TryGetValue(dataObjectName, out dataObject);
            return dataObject;
        }

        #endregion

        /// <summary>
        /// Forwards progress to the renderer stored for the page being rendered.
        /// </summary>
        protected override bool ReportProgress(double percent, bool me)
        {
            return _renderer.ReportProgress(percent);
        }
    }
}
