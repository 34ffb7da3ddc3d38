using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using LorriNo.Wpf.Reports.AbstractGraphics;
using LorriNo.Wpf.Reports.Components;
using LorriNo.Wpf.Reports.WpfGraphics;

namespace LorriNo.Wpf.Reports.Renderer
{
    /// <summary>
    /// Lays a report out page by page on a page of the given size.
    /// </summary>
    public class ReportRenderer
    {
        private readonly Report _report;
        private readonly Size _pageSize;
        private IRenderProgress _progress;

        public ReportRenderer(Report report, Size pageSize)
        {
            _report = report;
            _pageSize = pageSize;
        }

        /// <summary>
        /// Forwarded from the report's content; false cancels.
        /// </summary>
        public bool ReportProgress(double percent)
        {
            return _progress == null || _progress.ReportProgress(percent);
        }

        /// <summary>
        /// Renders at most maxPages pages, each into a context from openPage, which Close ends. The
        /// first pass is recorded; a report that shows its page count is rendered again so every
        /// page knows the total, otherwise the recorded pages are replayed.
        /// </summary>
        public void Render(Thickness margin, IRenderProgress progress, Func<IDrawingContext> openPage, int maxPages)
        {
            _progress = progress;
            _report.PrintableSize = new Size(
                Math.Max(0, _pageSize.Width - margin.Left - margin.Right),
                Math.Max(0, _pageSize.Height - margin.Top - margin.Bottom));

            List<SimpleDrawingTarget> recorded = new List<SimpleDrawingTarget>();
            RenderPass(() =>
            {
                SimpleDrawingTarget target = new SimpleDrawingTarget();
                recorded.Add(target);
                return new WpfDrawingContext(target);
            }, int.MaxValue);

            if (_report.PageCountRequired)
            {
                RenderPass(openPage, maxPages);
                return;
            }
            for (int i = 0; i < recorded.Count && i < maxPages; i++)
            {
                IDrawingContext dc = openPage();
                dc.DrawDrawing(recorded[i].Drawing);
                dc.Close();
            }
        }

        /// <summary>
        /// Stops when the report has no more data, or after a page that placed nothing of the
        /// content (content that never fits would otherwise give pages forever).
        /// </summary>
        private void RenderPass(Func<IDrawingContext> openPage, int maxPages)
        {
            _report.Reset();
            for (int pages = 0; _report.HasMoreData && pages < maxPages; pages++)
            {
                int moves = _report.Content.Moves;
                IDrawingContext dc = openPage();
                // Fills the printable area so the page's bounds are the whole page, not its ink.
                dc.DrawRectangle(Brushes.Transparent, null, new Rect(_report.PrintableSize));
                _report.RenderPage(this, dc);
                dc.Close();
                if (_report.Content.Moves == moves)
                    break;
            }
        }
    }
}
