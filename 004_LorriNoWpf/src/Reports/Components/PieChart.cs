/*
 * Draws a pie chart from a list of data items, using one PieSlice as a template that is bound to
 * each item and then copied. Positive values become wedges; negative values are only counted.
 * Wedges are drawn largest first around a fixed 200-unit radius centred in the area, each with a
 * label outside the rim. A wedge below the cutoff percentage, unless it is the last one, is merged
 * with everything after it into one "other" wedge. BWMode draws outlines and divider lines instead
 * of gradient-filled wedges.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using LorriNo.Wpf.Reports.AbstractGraphics;
using LorriNo.Wpf.Reports.DataAccess;

namespace LorriNo.Wpf.Reports.Components
{
	public class PieChart : ReportVisual
	{
		private IList _dataSource = new List<object>();
		private PieSlice _slice;
		private double _cutoff = 3;
		/// <summary>
		/// Format arguments: {0} is the merged percent, {1} the number of merged items, {2}
		/// ItemsText and {3} the cutoff.
		/// </summary>
		private string _cutoffText = "{0:0.##'%'} {1} Other {2} (all below {3}%)";
		private string _itemsText = "Items";
		private string _negativeText = "{0} {1} with negative values";
		private bool _autoColor = true;
		private bool _bwMode = false;

		public override bool HasMoreData
		{
			get { return false; }
		}

		public override Size MeasureCore(double maxWidth)
		{
			double datasize = 200;
			double textsize = TextSize;
			// Takes all offered width; the height is the pie diameter plus label room with 5%
			// extra, e.g. text size 16 gives (200 + 16) * 2.1 = 453.6.
			return new Size(maxWidth, (datasize + textsize) * 2.1);
		}

		public override Size RenderCore(IDrawingContext dc, Rect drawingArea)
		{
			if (Slice == null) 
				return new Size(0, 0);

			var nonneg = new List<PieSlice>(DataSource.Count);
			var negative = new List<PieSlice>();
			double total = 0;

			foreach (object item in DataSource)
			{
				// The same Slice instance is rebound for every item, so a clone is stored; storing
				// the template itself would leave every entry with the last item's values.
				Slice.DataContext = item;
				Slice.DataBind();
				if (Slice.Value > 0)
				{
					total += Slice.Value;
					nonneg.Add((PieSlice)Slice.Clone());
				}
				if (Slice.Value < 0)
				{
					negative.Add((PieSlice)Slice.Clone());
				}
			}

			// Sorted in descending order so the small values come last, where the cutoff can merge
			// them.
			nonneg.Sort(delegate(PieSlice p1, PieSlice p2)
			{
				if (p1.Value > p2.Value)
					return -1;
				if (p1.Value < p2.Value)
					return +1;
				return 0;
			});
			// Radians per unit of value; with no positive values, total is zero and this is
			// infinity, but there are then no wedges to draw.
			double degreeMultipliedByValue = Math.PI * 2 / total;
			double position = 0;
			double datasize = 200;
			double textsize = TextSize;

			double sum = 0;
			var origin = new Point(drawingArea.Left + drawingArea.Width / 2,
				drawingArea.Top + drawingArea.Height / 2);


			var borderPen = new Pen(Brushes.Black, 1);
			borderPen.Freeze();
			if (_bwMode)
			{
				dc.DrawEllipse(Brushes.Black, borderPen, new Point(origin.X + 3, origin.Y + 3),
					datasize, datasize);
				dc.DrawEllipse(Brushes.White, borderPen, origin, datasize, datasize);
			}
			else
			{
				var bgBrush = new RadialGradientBrush();
				bgBrush.GradientStops.Add(new GradientStop() { Offset = 0.6, Color = Colors.Black });
				bgBrush.GradientStops.Add(new GradientStop() { Offset = 1.0, Color = Colors.White });
				dc.DrawEllipse(bgBrush, null, origin, 
					datasize + 10, datasize + 10);
				dc.DrawEllipse(Brushes.White, null, origin, datasize, datasize);
			}
			int i = 0;
			foreach (PieSlice p in nonneg)
			{
				double v;
				double portion;
				double startPos = position;
				bool other = false;
				string display;
				v = (p.Value * 100) / total;
				// The merged wedge covers total minus what has already been drawn. E.g. values 60,
				// 38, 1, 1 with cutoff 3: the third value is 1%, so one wedge of 2 is shown as 2%
				// for 2 items.
				if (v < _cutoff && i < nonneg.Count - 1)
				{
					portion = total - sum;
					v = (portion * 100) / total;
					other = true;
					display = string.Format(_cutoffText, v, nonneg.Count - i, _itemsText, _cutoff);
				}
				else
				{
					portion = p.Value;
					display = string.Format(p.DisplayFormat, v, p.DisplayText);
				}

				position += portion * degreeMultipliedByValue;
				if (_bwMode)
				{
					dc.DrawLine(new Pen(Brushes.Black, 1), origin, new Point(origin.X + datasize * Math.Cos(position), 
						origin.Y + datasize * Math.Sin(position)));
				}
				else
				{
					var br = new RadialGradientBrush();
					br.MappingMode = BrushMappingMode.Absolute;
					br.Center = origin;
					br.GradientOrigin = origin;
					br.RadiusX = datasize;
					br.RadiusY = datasize;
					// With AutoColors, the colour comes from the palette by wedge index, ignoring
					// both the slice's Color and the black used for the merged wedge.
					br.GradientStops.Add(new GradientStop(_autoColor? AutoColorPallete.GetColor(i) : 
						other? Colors.Black : p.Color, 0.95));
					br.GradientStops.Add(new GradientStop(Colors.White, 1));
					br.Freeze();
					// A wedge running from zero to exactly a full turn is drawn as a whole
					// ellipse, since the arc's start and end points would coincide.
					if (position == Math.PI * 2 & startPos == 0)
						dc.DrawEllipse(br, borderPen, origin, datasize, datasize);
					else
					{
						var geometry = new StreamGeometry();
						using (StreamGeometryContext ctx = geometry.Open())
						{
							ctx.BeginFigure(origin, true, true);
							ctx.LineTo(new Point(Math.Cos(startPos) * datasize + origin.X,
								Math.Sin(startPos) * datasize + origin.Y), true, false);
							// The large-arc flag is set when the wedge spans more than half a
							// circle, so the arc goes the long way round.
							ctx.ArcTo(new Point(Math.Cos(position) * datasize + origin.X,
								Math.Sin(position) * datasize + origin.Y),
								new Size(datasize, datasize), 0, position - startPos > Math.PI,
								SweepDirection.Clockwise, true, false);
						}
						dc.DrawGeometry(br, borderPen, geometry);
					}
				}

				var text = new FormattedText(display, CultureInfo.CurrentCulture,
					FlowDirection.LeftToRight, new Typeface(FontName), TextSize, Brushes.Black);
				// The label sits on the wedge's middle angle. On the left half of the circle it is
				// right-aligned to that point and wraps within the area's left edge; elsewhere it
				// is left-aligned and bounded by the right edge.
				double textdir = (position - startPos) / 2 + startPos;
				if (textdir > Math.PI / 2 && textdir < Math.PI * 1.5)
				{
					double x = origin.X + (datasize + textsize) * Math.Cos(textdir);
					text.MaxTextWidth = x - drawingArea.Left;
					dc.DrawText(text, new Point(x - text.Width, origin.Y +
						(datasize + textsize) * Math.Sin(textdir) - text.Height / 2));
				}
				else
				{
					double x = origin.X + (datasize + textsize) * Math.Cos(textdir);
					text.MaxTextWidth = drawingArea.Right - x;
					dc.DrawText(text, new Point(x, origin.Y +
						(datasize + textsize) * Math.Sin(textdir) - text.Height / 2));
				}

				sum += p.Value;
				i++;

				// The merged wedge accounts for every remaining item, so the loop ends here.
				if (other)
					break;

			}

			if (negative.Count > 0)
			{
				// Negative values are not drawn; only their count is shown, centred along the
				// bottom edge.
				var text = string.Format(_negativeText, negative.Count, _itemsText);
				var formatted = new FormattedText(text, CultureInfo.CurrentCulture,
						FlowDirection.LeftToRight, new Typeface(FontName), TextSize, Brushes.Black);
				dc.DrawText(formatted, new Point(drawingArea.Left + (drawingArea.Width - formatted.Width) / 2, drawingArea.Bottom - formatted.Height));
			}
			return drawingArea.Size;
		}

		protected override void DataBindChildren()
		{
		}

		public override bool RenderAnyway
		{
			get { return false; }
		}

		public IList DataSource
		{
			set
			{
				if (value == null)
					_dataSource = new List<object>();
				else
					_dataSource = value;
			}
			get
			{
				return _dataSource;
			}
		}

		public PieSlice Slice
		{
			set { _slice = value; }
			get { return _slice; }
		}

		public double Cutoff
		{
			get { return _cutoff; }
			set { _cutoff = value; }
		}

		public string CutoffText
		{
			set { _cutoffText = value; }
			get { return _cutoffText; }
		}

		public string ItemsText
		{
			get { return _itemsText; }
			set { _itemsText = value; }
		}

		public bool AutoColors
		{
			set { _autoColor = value; }
			get { return _autoColor; }
		}

		public bool BWMode
		{
			set { _bwMode = value; }
			get { return _bwMode; }
		}
	}
}
