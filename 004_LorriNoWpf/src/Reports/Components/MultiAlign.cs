/*
 * Lays out up to three optional visuals on one row: one at the left edge, one centred and one at
 * the right edge of the same area. Measuring adds their widths and takes the tallest height.
 * Rendering places each one on its own, so they overlap when the area is narrower than that sum.
 * Data binding, HasMoreData and RenderAnyway are gathered over whichever of the three are set.
 */
using System;
using System.Windows;
using LorriNo.Wpf.Reports.AbstractGraphics;
using LorriNo.Wpf.Reports.Markup;

namespace LorriNo.Wpf.Reports.Components
{
	public class MultiAlign : ReportVisual
	{
		private ReportVisual _leftContent;
		private ReportVisual _rightContent;
		private ReportVisual _centerContent;

		public ReportVisual LeftContent
		{
			get { return _leftContent; }
			set { _leftContent = value; }
		}

		public ReportVisual RightContent
		{
			get { return _rightContent; }
			set { _rightContent = value; }
		}

		public ReportVisual CenterContent
		{
			get { return _centerContent; }
			set { _centerContent = value; }
		}

		private ReportVisual[] AllChildren
		{
			get
			{
				// The order is left, centre, right, and entries may be null, so every loop over
				// this array checks for null.
				return new ReportVisual[] {_leftContent, _centerContent, _rightContent};
			}
		}

		public override bool HasMoreData
		{
			get
			{
				foreach (ReportVisual visual in AllChildren)
				{
					if (visual != null && visual.HasMoreData)
						return true;
				}
				return false;
			}
		}
		public override Size MeasureCore(double maxWidth)
		{
			var total = new Size(0, 0);
			foreach (ReportVisual visual in AllChildren)
			{
				if (visual != null)
				{
					// Each child is measured against the full width, not against what the other
					// children leave.
					var size = visual.Measure(maxWidth);
					total.Width += size.Width;
					total.Height = Math.Max(total.Height, size.Height);
				}
			}
			return total;
		}

		public override Size RenderCore(IDrawingContext dc, Rect drawingArea)
		{
			if (_leftContent != null)
			{
				var size = _leftContent.Measure(drawingArea.Width);
				_leftContent.Render(dc, new Rect(drawingArea.Left, drawingArea.Top, size.Width,
					drawingArea.Height));
			}
			if (_centerContent != null)
			{
				var size = _centerContent.Measure(drawingArea.Width);
				// Centred by splitting the leftover width evenly, e.g. width 300 and a 100-wide
				// child start at Left + 100.
				_centerContent.Render(dc, new Rect(drawingArea.Left + (drawingArea.Width - size.Width) / 2,
					drawingArea.Top, size.Width, drawingArea.Height));
			}
			if (_rightContent != null)
			{
				var size = _rightContent.Measure(drawingArea.Width);
				_rightContent.Render(dc, new Rect(drawingArea.Right - size.Width,
					drawingArea.Top, size.Width, drawingArea.Height));
			}
			return drawingArea.Size;
		}

		protected override void DataBindChildren()
		{
			foreach (var d in AllChildren)
			{
				if (d != null)
					d.DataBind();
			}
		}

		public override bool RenderAnyway
		{
			get
			{
				foreach (var d in AllChildren)
				{
					if (d != null && d.RenderAnyway)
						return true;
				}
				return false;
			}
		}
	}
}
