/*
 * Draws a half-transparent picture of the dragged item that follows the pointer over the list. A
 * rectangle filled with a VisualBrush of the item, sized to the item's render size at creation, is
 * the adorner's one visual child. The offsets become a translation in GetDesiredTransform, and
 * setting either one asks the adorner layer to update.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MultiTimer.DragDropSupport
{
    public class DropPreviewAdorner: Adorner
    {
        private Rectangle child;

        private double leftOffset;

        private double topOffset;

        public DropPreviewAdorner(UIElement adornedElement, UIElement adorningElement): base(adornedElement)
        {
            // A VisualBrush paints the item as it currently renders, not a fixed bitmap.
            VisualBrush customBrush = new VisualBrush(adorningElement);
            child = new Rectangle();
            child.Width = adorningElement.RenderSize.Width;
            child.Height = adorningElement.RenderSize.Height;
            child.Fill = customBrush;
            // Not hit-testable, so hit tests at the pointer reach the list items under the
            // preview.
            child.IsHitTestVisible = false;
            // Opacity applies to the whole adorner, so the item shows at half strength.
            this.Opacity = 0.5;
        }

        public double LeftOffset
        {
            get { return leftOffset; }
            set { leftOffset = value; UpdatePosition(); }
        }

        public double TopOffset
        {
            get { return topOffset; }
            set { topOffset = value; UpdatePosition(); }
        }

        /// <summary>
        /// There is always exactly one child, and GetVisualChild returns it for any index.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            GeneralTransformGroup result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            // The translation comes after the base transform, so the offsets are measured from the
            // adorned element's top-left; DragReorder passes the pointer position in list
            // coordinates, which puts the preview's corner at the pointer.
            result.Children.Add(new TranslateTransform(LeftOffset, TopOffset));
            return result;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            child.Measure(constraint);
            return child.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            child.Arrange(new Rect(finalSize));
            return finalSize;
        }

        protected override Visual GetVisualChild(int index)
        {
            return child;
        }

        private void UpdatePosition()
        {
            // Parent is null until the adorner is added to a layer, and then no update is asked
            // for.
            AdornerLayer adornerLayer = this.Parent as AdornerLayer;
            if (adornerLayer != null)
            {
                adornerLayer.Update(this.AdornedElement);
            }
        }

    }

}
