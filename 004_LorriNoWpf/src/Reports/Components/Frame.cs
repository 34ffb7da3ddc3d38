/*
 * Draws a border around a single optional child, with square or rounded corners, and lays the
 * child out inside it, inset by the border thickness on every side. Measuring and rendering both
 * pass the reduced width or area on to the child. Data binding, HasMoreData and RenderAnyway are
 * forwarded to the child when one is set.
 */
using System;
using System.Windows;
using System.Windows.Media;
using LorriNo.Wpf.Reports.AbstractGraphics;
using LorriNo.Wpf.Reports.Markup;

namespace LorriNo.Wpf.Reports.Components
{
	public class Frame : ReportVisual
	{
		private ReportVisual _child;
		private double _thickness = 1.0;
		private Brush _color = Brushes.Black;
		private double _topRadius = 0;
		private double _bottomRadius = 0;

		public Frame()
		{
			// Background is painted in RenderCore as the fill of the border shape, so the base
			// Render's plain rectangle fill is switched off.
			_autoBackground = false;
		}

		[MarkupChildren]
		public ReportVisual Child
		{
			get { return _child; }
			set { _child = value; }
		}

		public double Thickness
		{
			get
			{
				return _thickness;
			}
			set
			{
				_thickness = value;
			}
		}

		public Brush Color
		{
			get { return _color; }
			set { _color = value; }
		}

		public double TopRadius
		{
			get { return _topRadius; }
			set { _topRadius = value; }
		}

		public double BottomRadius
		{
			get { return _bottomRadius; }
			set { _bottomRadius = value; }
		}

		/// <summary>
		/// Write-only shorthand that sets TopRadius and BottomRadius to the same value.
		/// </summary>
		public double Radius
		{
			set
			{
				_topRadius = value;
				_bottomRadius = value;
			}
		}


		public override bool HasMoreData
		{
			get
			{
				return _child != null && _child.HasMoreData;
			}
		}

		public override Size MeasureCore(double maxWidth)
		{
			if (_child != null)
			{
				var size = _child.Measure(maxWidth - _thickness * 2);
				// Adds the border on both sides, e.g. thickness 1 and a 50x20 child give 52x22.1;
				// the extra 0.1 goes on the height only.
				return new Size(size.Width + _thickness * 2, size.Height + _thickness * 2 + 0.1);
			}
			return new Size(_thickness * 2, _thickness * 2);
		}

		public override Size RenderCore(IDrawingContext dc, Rect drawingArea)
		{
			// If the area cannot hold both borders, nothing is drawn, not even the child, and a
			// zero size is returned.
			if (drawingArea.Width - _thickness * 2 < 0 ||
				drawingArea.Height - _thickness * 2 < 0)
				return new Size(0, 0);

			var childDrawingArea = new Rect(drawingArea.Left + _thickness, drawingArea.Top + _thickness,
				drawingArea.Width - _thickness * 2, drawingArea.Height - _thickness * 2);


			// A child that asks to be skipped at this inner size suppresses the whole frame,
			// border included, yet the full area is still reported as used.
			if (_child != null && _child.ShouldSkipRender(childDrawingArea.Size))
				return drawingArea.Size;

			// A matching top and bottom radius draws one rounded rectangle; differing radii draw
			// it twice, clipped so the upper part uses the top radius and the lower part the
			// bottom one, and each clip stops short of the other part's corner arcs.
			if (_bottomRadius != 0 && _topRadius == _bottomRadius)
			{
				dc.DrawRoundedRectangle(Background, new Pen(Color, Thickness), drawingArea, _topRadius, _topRadius);
			}
			else if (_bottomRadius == 0 && _topRadius == 0)
			{
				dc.DrawRectangle(Background, new Pen(Color, Thickness), drawingArea);
			}
			else
			{
				dc.PushClip(new RectangleGeometry(new Rect(drawingArea.Left-5, drawingArea.Top-5, drawingArea.Width + 10 , drawingArea.Height - Math.Max(_topRadius, _bottomRadius))));
				dc.DrawRoundedRectangle(Background, new Pen(Color, Thickness), drawingArea, _topRadius, _topRadius);
				dc.Pop();
				dc.PushClip(new RectangleGeometry(new Rect(drawingArea.Left-5, drawingArea.Top + Math.Max(_topRadius, _bottomRadius) + 5,
					drawingArea.Width + 10, drawingArea.Height +5)));
				dc.DrawRoundedRectangle(Background, new Pen(Color, Thickness), drawingArea, _bottomRadius, _bottomRadius);
				dc.Pop();
			}


			if (_child != null)
			{
				// The child is drawn after the border, so it paints over the background fill.
				_child.Render(dc, childDrawingArea);
			}

			return drawingArea.Size;
		}

		protected override void DataBindChildren()
		{
			if (_child != null)
				_child.DataBind();
		}

		public override bool RenderAnyway
		{
			get
			{
				return _child != null && _child.RenderAnyway;
			}
		}
	}
}
