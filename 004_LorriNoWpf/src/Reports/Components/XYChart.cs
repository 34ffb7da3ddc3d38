/*
 * Draws a scatter chart of the objects in DataSource as a square that is as tall as it is wide.
 * RenderCore binds the one Item template to each data object in turn, reads its X and Y values,
 * keeps a clone, and tracks minX, maxX and maxY. It then measures the tick labels to size the
 * margins and draws the ten ticks on each axis, the titles, the frame and the points. With two or
 * more points it also draws a dashed diagonal and a fitted quadratic curve. Item must be set
 * before rendering, and DataSource is never null because its setter replaces null with an empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LorriNo.Wpf.Reports.AbstractGraphics;
using System.Windows;
using System.Collections;
using System.Windows.Media;

namespace LorriNo.Wpf.Reports.Components
{
    public class XYChart : ReportVisual
    {
        /// <summary>
        /// Shared binding template: RenderCore overwrites its DataContext for every data object, so
        /// only the clones taken after each bind hold per-point values.
        /// </summary>
        private XYChartItem _item;
        /// <summary>
        /// Starts as an empty list and the setter keeps it non-null, so RenderCore can enumerate it
        /// without a check.
        /// </summary>
        private IList _dataSource = new List<object>();

        public XYChart()
        {
            // "N2" is the standard numeric format with two decimals and group separators, e.g.
            // 1234.5 becomes "1,234.50" in an English culture.
            XAxisFormat = "N2";
            YAxisFormat = "N2";
        }

        /// <summary>
        /// Reports no further data, so the whole chart is rendered in a single pass.
        /// </summary>
        public override bool HasMoreData
        {
            get { return false; }
        }

        /// <summary>
        /// Returns a square: the height is always the available width.
        /// </summary>
        public override Size MeasureCore(double maxWidth)
        {
            return new Size(maxWidth, maxWidth);
        }

        public override Size RenderCore(IDrawingContext dc, Rect drawingArea)
        {
            // Without a template there is nothing to bind, so nothing is drawn and an empty size
            // is returned.
            if (Item == null)
                return new Size();
            List<XYChartItem> drawItems = new List<XYChartItem>(DataSource.Count);

            double minX = double.PositiveInfinity;
            // maxX and maxY start at 0, so both axes always begin at the origin. minX starts at
            // +infinity, so the first item sets it. Example: X values 2, 5 and 8 give minX 2 and
            // maxX 8.
            double maxX = 0;
            double maxY = 0;
            foreach (object item in DataSource)
            {
                // Bind happens before the values are read. Each clone stores that point's values
                // because the next loop pass rebinds the same Item.
                Item.DataContext = item;
                Item.DataBind();
                maxX = Math.Max(Item.XValue, maxX);
                minX = Math.Min(Item.XValue, minX);
                maxY = Math.Max(Item.YValue, maxY);
                drawItems.Add((XYChartItem)Item.Clone());
            }
            // With an empty DataSource, the method draws a black frame and centres "No Data" in
            // it, and still uses the whole area.
            if (drawItems.Count == 0)
            {
                dc.DrawRectangle(null, new Pen(Brushes.Black, 1), drawingArea);
                FormattedText formatted = new FormattedText("No Data", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontName), TextSize, TextBrush);
                formatted.SetFontWeight(FontWeight);
                dc.DrawText(formatted, new Point(drawingArea.Left+(drawingArea.Width-formatted.Width)/2,drawingArea.Top+(drawingArea.Height-formatted.Height)/2));
                return drawingArea.Size;
            }
            Rect axisArea = drawingArea;
            double ySpacing = 0;
            double ySpacingHeight = 0;
            // Finds the widest of the ten Y labels (10% to 100% of maxY) to reserve a left margin.
            // It also keeps one label height, half of which is later taken off the axis height.
            for (int a = 1; a <= 10; ++a)
            {
                String yLabel = (a / 10.0 * maxY).ToString(YAxisFormat);
                FormattedText yTextFormatted = new FormattedText(yLabel, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontName), TextSize, TextBrush);
                yTextFormatted.SetFontWeight(FontWeight);
                ySpacing = Math.Max(yTextFormatted.Width, ySpacing);
                ySpacingHeight = yTextFormatted.Height;
            }
            double xSpacing = 0;
            double xSpacingHeight = 0;
            // Keeps the tallest X label height for the bottom row, but only the width of the last
            // label (at maxX), because that label sits centred on the right edge and half of it
            // overhangs.
            for (int a = 1; a <= 10; ++a)
            {
                String xLabel = (a / 10.0 * maxX).ToString(XAxisFormat);
                FormattedText xTextFormatted = new FormattedText(xLabel, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontName), TextSize, TextBrush);
                xTextFormatted.SetFontWeight(FontWeight);
                xSpacingHeight = Math.Max(xTextFormatted.Height, xSpacingHeight);
                xSpacing = xTextFormatted.Width;
            }
            // Example: ySpacing 30, xSpacing 40, drawing width 300 → the axis starts 30 in and is
            // 300 − 30 − 20 = 250 wide.
            axisArea.X += ySpacing;
            axisArea.Width -= ySpacing + xSpacing / 2;
            axisArea.Height -= xSpacingHeight + ySpacingHeight / 2;
            {
                // Each Y label is right-aligned against the axis and centred vertically on its
                // tick. A tick sits y/maxY of the height up from the bottom, so a=5 lands halfway.
                for (int a = 1; a <= 10; ++a)
                {
                    var y = (a / 10.0 * maxY);
                    String yLabel = y.ToString(YAxisFormat);
                    FormattedText yTextFormatted = new FormattedText(yLabel, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontName), TextSize, TextBrush);
                    yTextFormatted.SetFontWeight(FontWeight);
                    dc.DrawText(yTextFormatted, new Point(drawingArea.Left + ySpacing - yTextFormatted.Width, axisArea.Bottom - y / maxY * axisArea.Height - yTextFormatted.Height /2));
                }
                {
                    // X labels are centred under their ticks with their top edge on the axis
                    // bottom. a=10 lands on the right edge of the frame.
                    for (int a = 1; a <= 10; ++a)
                    {
                        var x = (a / 10.0 * maxX);
                        String xLabel = x.ToString(XAxisFormat);
                        FormattedText xTextFormatted = new FormattedText(xLabel, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontName), TextSize, TextBrush);
                        xTextFormatted.SetFontWeight(FontWeight);
                        dc.DrawText(xTextFormatted, new Point(axisArea.Left + x / maxX * axisArea.Width - xTextFormatted.Width/2, axisArea.Bottom));
                    }
                    {
                        // The origin gets one shared "0" just left of and below the axis corner
                        // instead of one label per axis.
                        FormattedText zero = new FormattedText("0", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontName), TextSize, TextBrush);
                        zero.SetFontWeight(FontWeight);
                        dc.DrawText(zero, new Point(axisArea.Left - zero.Width, axisArea.Bottom));
                    }
                    {
                        // The X title is drawn inside the frame, flush with its bottom-right
                        // corner.
                        if (XTitle != null)
                        {
                            FormattedText xTextFormatted = new FormattedText(XTitle, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontName), TextSize, TextBrush);
                            xTextFormatted.SetFontWeight(FontWeight);
                            dc.DrawText(xTextFormatted, new Point(axisArea.Right - xTextFormatted.Width, axisArea.Bottom - xTextFormatted.Height));
                        }
                        {
                            if (YTitle != null)
                            {
                                FormattedText yTextFormatted = new FormattedText(YTitle, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontName), TextSize, TextBrush);
                                yTextFormatted.SetFontWeight(FontWeight);
                                // Translate is pushed before rotate, so the text turns 90° about
                                // the axis area's top-left corner and runs down the left edge. The
                                // two Pops undo both transforms.
                                dc.PushTransform(new TranslateTransform(axisArea.X, axisArea.Y));
                                dc.PushTransform(new RotateTransform(90));
                                dc.DrawText(yTextFormatted, new Point(0, -yTextFormatted.Height));
                                dc.Pop();
                                dc.Pop();
                            }

                        }
                        // The frame is drawn after the labels, at the reduced axis size.
                        dc.DrawRectangle(null, new Pen(Brushes.Gray, 1), axisArea);
                        {
                            // These arrays carry the raw point values into the curve fit.
                            double[] xPoints = new double[drawItems.Count];
                            double[] yPoints = new double[drawItems.Count];
                            {
                                int idx = 0;
                                foreach (XYChartItem drawItem in drawItems)
                                {
                                    xPoints[idx] = drawItem.XValue;
                                    yPoints[idx] = drawItem.YValue;
                                    // Each point is a circle of radius 5 filled with its item's
                                    // Color, scaled the same way as the tick labels.
                                    dc.DrawEllipse(new SolidColorBrush(drawItem.Color), new Pen(Brushes.Black, 1), new Point(axisArea.Left + drawItem.XValue / maxX * axisArea.Width, axisArea.Bottom - drawItem.YValue / maxY * axisArea.Height),5,5);
                                    ++idx;
                                }
                                {
                                    // The diagonal and the curve are drawn only when there are at
                                    // least two points.
                                    if (drawItems.Count > 1)
                                    {

                                        Pen exp = new Pen(Brushes.DarkGreen, 1);
                                        exp.DashStyle = DashStyles.Dash;
                                        // The dashed line follows y = x from the origin and stops
                                        // where the smaller maximum is reached. Example: maxX 10,
                                        // maxY 4 → it ends at (4, 4), 40% across and at the top.
                                        dc.DrawLine(exp, new Point(axisArea.Left, axisArea.Bottom), new Point(axisArea.Left + Math.Min(maxX,maxY)/maxX * axisArea.Width, axisArea.Bottom - Math.Min(maxX, maxY) / maxY * axisArea.Height));


                                        // Three coefficients. SolvePoly reads them as c0 + c1·x +
                                        // c2·x².
                                        double[] fitCoefs = new double[3];
                                        MathEx.leastsquares.buildpolynomialleastsquares(ref xPoints, ref yPoints, drawItems.Count, 3, ref fitCoefs);
                                        Pen pen = new Pen(Brushes.Red, 1);


                                        Point lastPoint = new Point();
                                        bool first = true;
                                        // Samples the curve from minX in 500 steps to maxX. A
                                        // segment is drawn only when both ends lie inside the axis
                                        // area, so the curve stops short at the frame rather than
                                        // being clipped.
                                        for (var x = minX; x < maxX; x += (maxX - minX) / 500)
                                        {
                                            // Uses the same scaling as the points. The first
                                            // sample only seeds lastPoint. If all X values are
                                            // equal, minX equals maxX and the loop never runs.
                                            var newPoint = new Point(axisArea.Left + x / maxX * axisArea.Width, axisArea.Bottom - SolvePoly(fitCoefs, x) / maxY * axisArea.Height);
                                            if (!first && axisArea.Contains(lastPoint) && axisArea.Contains(newPoint))
                                            {
                                                dc.DrawLine(pen, lastPoint, newPoint);

                                            }
                                            lastPoint = newPoint;
                                            first = false;
                                        }

                                    }
                                    // The full drawing area is returned as the used size in every
                                    // non-empty case.
                                    return drawingArea.Size;
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Sums the coefficients times ascending powers of x, starting at x⁰. Example: [1, 2, 3] at
        /// x = 2 gives 1 + 4 + 12 = 17.
        /// </summary>
        private double SolvePoly(double[] fitCoefs, double x)
        {
            double rslt = 0;
            double pow = 1;
            double multiplier;

            foreach (double fitCoef in fitCoefs)
            {
                multiplier = (double)fitCoef;

                rslt += pow * multiplier;
                pow *= x;
            }

            return rslt;
        }
        protected override void DataBindChildren()
        {

        }


        public override bool RenderAnyway
        {
            get { return false; }
        }
        /// <summary>
        /// Assigning null stores a fresh empty list, so the chart shows "No Data" rather than
        /// failing.
        /// </summary>
        public IList DataSource
        {
            get
            {
                return _dataSource;

            }
            set
            {
                if (value == null)
                    _dataSource = new List<object>();
                else
                {

                    _dataSource = value;
                }

            }
        }

        /// <summary>
        /// Template item that is bound once per data object; see RenderCore.
        /// </summary>
        public XYChartItem Item
        {
            get { return _item; }
            set { _item = value; }
        }


        public String XAxisFormat { get; set; }

        public String YAxisFormat { get; set; }

        public String XTitle { get; set; }

        public String YTitle { get; set; }


    }
}
