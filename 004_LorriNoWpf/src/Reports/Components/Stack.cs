/*
 * Stacks children top to bottom and can split across pages. The index of the first child still to
 * draw is stored per DataContext through GetDataContextPosition, so measuring, rendering and the
 * paging flags all start from that child. Rendering draws children until the next one does not fit
 * and saves the new index after each child drawn, so the next page resumes there. HasMoreData
 * stays true while that index is short of Children.Count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using LorriNo.Wpf.Reports.AbstractGraphics;

namespace LorriNo.Wpf.Reports.Components
{
    public class Stack : ReportPanel
    {
        public override Size MeasureCore(double maxWidth)
        {
            int pos = GetDataContextPosition(this, DataContext);

            // Starts from 2 by 2; heights are added, and the width is that of the widest child
            // from the resume index on.
            Size result = new Size(2, 2);
            for (int i = pos; i < Children.Count; i++)
            {
                ReportVisual visual = Children[i];

                Size size = visual.Measure(maxWidth);
                result.Width = Math.Max(result.Width, size.Width);
                result.Height = result.Height + size.Height;
            }
            return result;
        }

        public override Size RenderCore(IDrawingContext dc, Rect drawingArea)
        {
            int pos = GetDataContextPosition(this, DataContext);
            double y = 0;

            while (pos < Children.Count)
            {
                ReportVisual visual = Children[pos];
                Size remaining = new Size(drawingArea.Width, drawingArea.Height - y);

                Size size = visual.Measure(drawingArea.Width);
                // A child that does not fit is drawn in the leftover space only if it can split
                // itself (RenderAnyway). Either way the stack stops here, and its saved index
                // stays on that child, so the next page draws or continues it.
                if (remaining.Height < size.Height)
                {
                    if (visual.RenderAnyway)
                    {
                        Size res = visual.Render(dc, new Rect(drawingArea.Left, drawingArea.Top + y, drawingArea.Width, drawingArea.Height - y));
                        y += res.Height;
                    }
                    return new Size(drawingArea.Width, y);
                }
                visual.Render(dc, new Rect(drawingArea.Left, drawingArea.Top + y, drawingArea.Width, size.Height));
                y += size.Height;
                pos++;
                // Saved after every child, so the index is already current if a later child ends
                // the loop early.
                SetDataContextPosition(this, DataContext, pos);
            }
            return new Size(drawingArea.Width, y);
        }

        public override bool RenderAnyway
        {
            get
            {
                int pos = GetDataContextPosition(this, DataContext);

                for(int i = pos; i < Children.Count; i++)
                {
                    if (Children[i].RenderAnyway)
                        return true;
                }
                return false;
            }
        }

        public override bool HasMoreData
        {
            get
            {
                return GetDataContextPosition(this, DataContext) < Children.Count; 
            }
        }
    }
}
