/*
 * Lays children out left to right in one row. Each child is measured against the width left after
 * the children before it, the row is as tall as its tallest child, and rendering gives every child
 * the full row height. A row never carries data over to another page, but it counts as
 * RenderAnyway if any child does.
 */
using System;
using System.Linq;
using System.Windows;

using LorriNo.Wpf.Reports.AbstractGraphics;

namespace LorriNo.Wpf.Reports.Components
{
    public class Row : ReportPanel
    {
        public override Size MeasureCore(double maxWidth)
        {
            // Starts from 2 by 2 so an empty row still has a size, and child widths are added to
            // that 2: children 40 and 60 wide and 10 and 20 high give 102 by 20.
            Size result = new Size(2, 2);
            for (int i = 0; i < Children.Count; i++)
            {
                ReportVisual visual = Children[i];
                Size size = visual.Measure(Math.Max(0, maxWidth - result.Width));
                result.Height = Math.Max(result.Height, size.Height);
                result.Width = result.Width + size.Width;
            }
            return result;
        }

        public override Size RenderCore(IDrawingContext dc, Rect drawingArea)
        {
            double x = 0;

            for (int i = 0; i < Children.Count; i++)
            {
                ReportVisual visual = Children[i];

                double remainingWidth = drawingArea.Width - x;

                Size size = visual.Measure(remainingWidth);
                if (remainingWidth <= 0)
                    return new Size(x, drawingArea.Height);

                // A child wider than the space left is clipped to the remaining width, while x
                // still advances by its full measured width.
                visual.Render(dc, new Rect(drawingArea.Left + x, drawingArea.Top, Math.Min(size.Width, remainingWidth), drawingArea.Height));
                x += size.Width;
            }

            return new Size(x, drawingArea.Height);
        }

        public override bool RenderAnyway
        {
            get 
            { 
                foreach (ReportVisual visual in Children)
                {
                    if (visual.RenderAnyway)
                        return true;
                }
                return false; 
            }
        }

        public override bool HasMoreData
        {
            get { return false; }
        }
    }
}
