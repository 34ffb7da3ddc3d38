using System;
using System.Linq;
using LorriNo.Wpf.Reports.AbstractGraphics;
using System.Windows;
using System.Windows.Media;

namespace LorriNo.Wpf.Reports.Components
{
    public class XYChartItem:ReportVisual
    {
        #region (Extra) Documentation
        /// <summary>
        /// The Chart fetches data from a list of objects, this item is bound once per object to give one point of the associated Chart.
        /// Type "XYChartItem"
        /// Allowed Parents
        /// * XYChart (contained within *XYChart.Item*)
        /// </summary>
        #endregion
        public override bool HasMoreData
        {
            // This item is only a binding template inside XYChart. The chart reads XValue, YValue
            // and Color after each bind and never measures or renders the item, so these members
            // throw.
            get { throw new NotSupportedException(); }
        }

        public override Size MeasureCore(double maxWidth)
        {

            throw new NotSupportedException();
        }

        public override Size RenderCore(IDrawingContext dc, Rect drawingArea)
        {

            throw new NotSupportedException();
        }

        protected override void DataBindChildren()
        {

        }


        public override bool RenderAnyway
        {
            get { throw new NotSupportedException(); }
        }

        public double XValue { get; set; }
        public double YValue { get; set; }

        public Color Color { get; set; }
    }
}
