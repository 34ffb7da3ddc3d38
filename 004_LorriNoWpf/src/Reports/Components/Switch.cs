/*
 * Shows only one of its cases, the first whose Select equals the switch's Select. Every operation
 * looks the case up again, so changing Select between binding and rendering changes the case in
 * use. With no matching case or a null Cases list, the switch measures and renders as zero size,
 * binds nothing and reports no more data.
 */
using System.Collections.Generic;
using System.Windows;

using LorriNo.Wpf.Reports.AbstractGraphics;
using LorriNo.Wpf.Reports.Markup;

namespace LorriNo.Wpf.Reports.Components
{
    public class Switch : ReportVisual
    {
        private IList<Case> _cases = new List<Case>();

        public int Select { get; set; }

        [MarkupChildren]
        public IList<Case> Cases
        {
            get { return _cases; }
            set { _cases = value; }
        }

        public Case CurrentCase
        {
            get
            {
                if (_cases == null)
                    return null;

                // Cases are checked in list order and the first match wins, so a later case with
                // the same Select value is never shown.
                foreach (Case aCase in _cases)
                {
                    if (aCase.Select == Select)
                        return aCase;
                }

                return null;
            }
        }

        public override bool HasMoreData
        {
            get
            {
                Case aCase = CurrentCase;
                return aCase != null && aCase.HasMoreData;
            }
        }

        public override Size MeasureCore(double maxWidth)
        {
            Case aCase = CurrentCase;
            if (aCase != null)
                return aCase.Measure(maxWidth);

            return new Size(0, 0);
        }

        public override Size RenderCore(IDrawingContext dc, Rect drawingArea)
        {
            Case aCase = CurrentCase;
            if (aCase != null)
                return aCase.Render(dc, drawingArea);

            return new Size(0, 0);
        }

        protected override void DataBindChildren()
        {
            Case aCase = CurrentCase;
            if (aCase != null)
                aCase.DataBind();
        }  

        public override bool RenderAnyway
        {
            get 
            { 
                Case aCase = CurrentCase;
                return aCase != null && aCase.RenderAnyway; 
            }
        }
    }
}
