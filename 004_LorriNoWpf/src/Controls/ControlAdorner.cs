/*
 * Adorner that hosts one Control as its only visual child and takes that control's size. After
 * each arrange, if a Placeholder is set, it shifts its own render transform by the transform from
 * itself to that placeholder. That offset is combined with any transform already in place.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace LorriNo.Wpf.Controls
{
    public class ControlAdorner : Adorner
    {
        private Control _child;

        public ControlAdorner(UIElement adornedElement) : base(adornedElement)
        {
        }

        /// <summary>
        /// Always reports one child, and measure and arrange use Child directly, so Child must be
        /// set before layout runs.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
                throw new ArgumentOutOfRangeException();
            return _child;
        }

        public Control Child
        {
            get { return _child; }
            set
            {
                if (_child != null)
                    RemoveVisualChild(_child);
                _child = value;
                if (_child != null)
                    AddVisualChild(_child);
            }
        }

        public AdornedPlaceholder Placeholder { get; set; }

        protected override Size MeasureOverride(Size constraint)
        {
            _child.Measure(constraint);
            return _child.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _child.Arrange(new Rect(new Point(0, 0), finalSize));
            UpdateLocation();
            return new Size(_child.ActualWidth, _child.ActualHeight);
        }

        private void UpdateLocation()
        {
            if (Placeholder == null)
                return;
            Transform transformToPlaceholder = (Transform)TransformToDescendant(Placeholder);
            if (transformToPlaceholder == Transform.Identity)
                return;
            Transform currentTransform = RenderTransform;
            if (currentTransform == null || currentTransform == Transform.Identity)
                RenderTransform = transformToPlaceholder;
            else
            {
                // A TransformGroup applies its children in order, so the existing transform comes
                // first, and the pair is flattened into one MatrixTransform.
                TransformGroup tg = new TransformGroup();
                tg.Children.Add(currentTransform);
                tg.Children.Add(transformToPlaceholder);
                RenderTransform = new MatrixTransform(tg.Value);
            }
        }
    }
}
