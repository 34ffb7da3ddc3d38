/*
 * Draws the insertion line as a 3-unit-wide blue horizontal line across the adorned list at
 * YPosition, inset 10 units from each side. YPosition is a dependency property marked
 * AffectsRender, so each new value redraws the line.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace MultiTimer.DragDropSupport
{
    class InsertaionPointAdorner: Adorner
    {
        #region Dependency Properties

        public static readonly DependencyProperty YPositionProperty = DependencyProperty.Register( "YPosition", typeof(double), typeof(InsertaionPointAdorner), new FrameworkPropertyMetadata((double)0, FrameworkPropertyMetadataOptions.AffectsRender));

        public double YPosition
        {
          get { return (double) GetValue(YPositionProperty); }
          set { SetValue(YPositionProperty, value); }
        }
        #endregion


        public InsertaionPointAdorner(UIElement adornedElement): base(adornedElement)
        {
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // For a list 300 units wide, the line runs from x 10 to x 290 at the current
            // YPosition.
            drawingContext.DrawLine(new System.Windows.Media.Pen(System.Windows.Media.Brushes.Blue, 3), new Point(10, YPosition), new Point(((FrameworkElement)AdornedElement).ActualWidth - 10, YPosition));
        }

    }

}
