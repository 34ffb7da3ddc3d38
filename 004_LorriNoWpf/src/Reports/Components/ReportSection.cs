/*
 * Wraps one visual as a band of the page and stores where paged visuals inside it resume. Visuals
 * in the section call Get/SetDataContextPosition with a key object; the section keeps one position
 * per visual and key, and Reset clears them all so everything starts from the beginning. ShowOn
 * decides visibility and whether progress is passed on. Measuring, rendering, binding and the
 * paging flags pass through to Content, and a missing Content counts as empty.
 */
using System.Collections.Generic;
using System.Windows;

using LorriNo.Wpf.Reports.AbstractGraphics;
using LorriNo.Wpf.Reports.Markup;

namespace LorriNo.Wpf.Reports.Components
{
    public enum ShowOn
    {
        All = 0,
        FirstPage,
        Content
    }

    public class ReportSection : ReportVisual
    {
        /// <summary>
        /// Outer key is the visual and inner key the data object it pages over, such as a table's
        /// row list, so one visual bound to different data keeps separate positions.
        /// </summary>
        private Dictionary<ReportVisual, Dictionary<object, int>> _dataContextPositions =
            new Dictionary<ReportVisual, Dictionary<object, int>>();

        private ShowOn _showOn;
        private ReportVisual _content;
        private int _moves;
       
        public ShowOn ShowOn
        {
            get { return _showOn; }
            set { _showOn = value; }
        }

        [MarkupChildren]
        public ReportVisual Content
        {
            get { return _content; }
            set { _content = value; }
        }

        /// <summary>
        /// How often a resume position has moved on; a page after which it is the same placed
        /// nothing.
        /// </summary>
        public int Moves
        {
            get { return _moves; }
        }

        public bool IsVisible
        {
            get 
            {
                // ShowOn.Content never passes this test. FirstPage is visible only while the
                // report's page number is 1.
                return _showOn == ShowOn.All 
                    || (_showOn == ShowOn.FirstPage && Report.CurrentPageNumber == 1);
            }
        }

        public override Size MeasureCore(double maxWidth)
        {
            if (_content == null)
                return new Size(0, 0);

            return _content.Measure(maxWidth);
        }

        public override Size RenderCore(IDrawingContext dc, Rect drawingArea)
        {
            if (_content == null)
                return new Size(0,0);

            return _content.Render(dc, drawingArea);
        }

        protected override void DataBindChildren()
        {
            if (_content == null)
                return;

            _content.DataBind();
        }

        public override bool HasMoreData
        {
            get
            {
                if (_content == null)
                    return false;

                return _content.HasMoreData;
            }
        }

        public override bool RenderAnyway
        {
            get 
            {
                if (_content == null)
                    return false;

                return _content.RenderAnyway; 
            }
        }

        protected override bool ReportProgress(double percent, bool me)
        {
            // Only a Content section passes progress on; header and footer sections answer true,
            // so they never cancel rendering.
            if (_showOn != ShowOn.Content)
                return true;

            return base.ReportProgress(percent, me);
        }

        protected override int GetDataContextPosition(ReportVisual visual, object data)
        {
            // A visual or key with no stored entry starts at position 0.
            int pos = 0;
            Dictionary<object, int> positions;
            if (_dataContextPositions.TryGetValue(visual, out positions))
            {
                if (!positions.TryGetValue(data, out pos))
                    pos = 0;
            }
            return pos;

        }

        protected override void SetDataContextPosition(ReportVisual visual, object data, int position)
        {
            Dictionary<object, int> positions;
            if (!_dataContextPositions.TryGetValue(visual, out positions))
            {
                positions = new Dictionary<object, int>();
                _dataContextPositions.Add(visual, positions);
            }
            int old;
            // A missing entry reads as 0, so storing 0 for a new key does not count as a move,
            // while storing 3 where 2 was stored adds one.
            positions.TryGetValue(data, out old);
            if (old != position)
                _moves++;
            positions[data] = position;
        }

        public void Reset()
        {
            // Moves is not cleared here.
            _dataContextPositions.Clear();
        }
    }
}
