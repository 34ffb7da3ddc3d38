/*
 * Draws a filled, outlined rectangle as a leaf report element. It measures as 96 by 96 unless
 * Width or Height is set, and it fills whatever area the parent hands it, so the drawn size can
 * differ from the measured one. It has no children and never reports more data, so a page break
 * never splits it.
 */
using System.Windows.Media;
using System.Windows;

using LorriNo.Wpf.Reports.AbstractGraphics;

namespace LorriNo.Wpf.Reports.Components
{
    public class Rectangle : ReportVisual
    {
        private Brush _fill = Brushes.Black;
        private Brush _stroke = Brushes.Black;
        private double _strokeWidth = 1;

        public Brush Fill
        {
            get { return _fill; }
            set { _fill = value; }
        }

        public Brush Stroke
        {
            get { return _stroke; }
            set { _stroke = value; }
        }

        public double StrokeWidth
        {
            get { return _strokeWidth; }
            set { _strokeWidth = value; }
        }

        public override Size MeasureCore(double maxWidth)
        {
            // Defaults apply to each axis separately: with only Width = 200 set, the result is 200
            // by 96.
            Size result = new Size(96, 96);

            if (Width != null)
                result.Width = (double)Width;

            if (Height != null)
                result.Height = (double)Height;

            return result;
        }

        public override Size RenderCore(IDrawingContext dc, Rect drawingArea)
        {
            // A new Pen is built from the current Stroke and StrokeWidth on every render.
            dc.DrawRectangle(_fill, new Pen(_stroke, _strokeWidth), drawingArea);
            return drawingArea.Size;
        }

        protected override void DataBindChildren()
        {
            //nothing to do
        }

        public override bool HasMoreData
        {
            get { return false; }
        }

        public override bool RenderAnyway
        {
            get { return false; }
        }
    }
}
