using System.Windows;
using System.Windows.Media;
using LorriNo.Wpf.Reports.AbstractGraphics;
using LorriNo.Wpf.Reports.DataExport;
using LorriNo.Wpf.Reports.Renderer;
using LorriNo.Wpf.Reports.WpfGraphics;

namespace LorriNo.Wpf.Reports.UI
{
    /// <summary>
    /// Runs a report to its destination on the rendering thread.
    /// </summary>
    public class ReportGenerator
    {
        /// <summary>
        /// Writes the report's data through the exporter; a cancel leaves the file as far as it got.
        /// </summary>
        public void ExportData(IRendererSource source, IReportDataExport export, IRenderProgress progress)
        {
            ReportDataRenderer renderer = source.GetDataRenderer();
            export.Open();
            try
            {
                renderer.Export(export, progress);
            }
            catch (CancelRenderException)
            {
            }
            finally
            {
                export.Close();
            }
        }

        /// <summary>
        /// The first page on a white sheet of the whole page size, frozen so another thread can
        /// show it.
        /// </summary>
        public Drawing RenderFirstPage(IRendererSource source, PageSettings settings, IRenderProgress progress)
        {
            SimpleDrawingTarget target = new SimpleDrawingTarget();
            Size pageSize = source.PageSize;
            source.GetRenderer().Render(settings.Margin, progress, () =>
            {
                WpfDrawingContext dc = new WpfDrawingContext(target);
                dc.DrawRectangle(Brushes.White, null, new Rect(pageSize));
                dc.PushTransform(new TranslateTransform(settings.Margin.Left, settings.Margin.Top));
                return dc;
            }, 1);
            if (target.Drawing == null)
                return null;
            target.Drawing.Freeze();
            return target.Drawing;
        }

        /// <summary>
        /// Every page into the document, then Finished; Canceled when the progress sink cancels.
        /// </summary>
        public void RenderReport(IRendererSource source, IPrintDocument document, PageSettings settings, IRenderProgress progress)
        {
            try
            {
                source.GetRenderer().Render(settings.Margin, progress, document.OpenPage, int.MaxValue);
            }
            catch (CancelRenderException)
            {
                document.Canceled();
                return;
            }
            document.Finished();
        }
    }
}
