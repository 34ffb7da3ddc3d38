/*
 * Draws an ellipse that fills its whole drawing area. The outline is a one-unit pen in Stroke and
 * the inside is filled with Fill. It has no children or data of its own, so the binding and paging
 * members do nothing.
 */
using System.Windows;
using System.Windows.Media;
using LorriNo.Wpf.Reports.AbstractGraphics;
using LorriNo.Wpf.Reports.DataAccess;

namespace LorriNo.Wpf.Reports.Components
{
	class Ellipse : ReportVisual
	{
		private Color _fill = Colors.White;

		public Color Stroke
		{
			get { return _stroke; }
			set { _stroke = value; }
		}
		private Color _stroke = Colors.Black;

		public Color Fill
		{
			get { return _fill; }
			set { _fill = value; }
		}

		public override Size MeasureCore(double maxWidth)
		{
			// Defaults to 96 by 96 unless Width or Height is set; maxWidth is not used.
			var size = new Size(96.0, 96.0);
			if (Width != null)
				size.Width = Width.Value;
			if (Height != null)
				size.Height = Height.Value;
			return size;
		}

		public override Size RenderCore(IDrawingContext dc, Rect drawingArea)
		{
            // The centre is the area's midpoint and the radii are half its width and height, so
            // the ellipse touches all four edges.
            dc.DrawEllipse(new SolidColorBrush(Fill), new Pen(
					new SolidColorBrush(Stroke), 1.0), new Point(drawingArea.Left + drawingArea.Width / 2, 
					drawingArea.Top + drawingArea.Height / 2), drawingArea.Width/ 2, drawingArea.Height / 2);
			return drawingArea.Size;
		}

		protected override void DataBindChildren()
		{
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
