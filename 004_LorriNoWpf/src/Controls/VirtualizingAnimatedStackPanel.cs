/*
 * Lays items out as a vertical list of equal-height rows and creates containers only for the rows
 * the viewport reaches. MeasureOverride computes the visible index range from the scroll offset,
 * realizes or reuses containers for it through the item container generator and discards the rest.
 * ArrangeOverride places each container at its index times ChildSize and starts slide or fade
 * animations by comparing with the row positions remembered from the previous arrange. The
 * IScrollInfo members keep extent, viewport and offset, and any offset change triggers a new
 * measure.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace LorriNo.Wpf.Controls
{
    /// <summary>
    /// The virtualizing twin of AnimatedStackPanel: every item is ChildSize high, only the items in
    /// view get containers, new containers fade in and moved items slide to their new place.
    /// </summary>
    public class VirtualizingAnimatedStackPanel : VirtualizingPanel, IScrollInfo
    {
        /// <summary>
        /// Row height; every item gets exactly this height, and the extent, offsets and visible
        /// range all derive from it.
        /// </summary>
        private double _childSize = 70;
        private Size _extent, _viewport;
        private Point _offset;
        /// <summary>
        /// Maps each item shown at the last arrange to its row top in list coordinates, not shifted
        /// by scrolling, so scrolling alone starts no slide.
        /// </summary>
        private readonly Dictionary<object, double> _lastPositions = new Dictionary<object, double>();
        private TimeSpan _animationLength = TimeSpan.FromSeconds(0.5);

        public double ChildSize
        {
            get { return _childSize; }
            set
            {
                _childSize = value;
                InvalidateMeasure();
            }
        }

        private int ItemCount
        {
            get
            {
                ItemsControl owner = ItemsControl.GetItemsOwner(this);
                return owner == null ? 0 : owner.Items.Count;
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            int count = ItemCount;
            UpdateScrollInfo(availableSize, count);
            // Example with ChildSize 70, offset 100 and height 300: first = floor(100/70) = 1 and
            // last = ceil(400/70) = 6, so items 1 to 6 get containers, capped at the last item.
            // With no items, last is -1, nothing is generated and every container is removed
            // below.
            int first = Math.Max(0, (int)Math.Floor(_offset.Y / _childSize));
            int last = Math.Min(count - 1, (int)Math.Ceiling((_offset.Y + availableSize.Height) / _childSize));

            // Touching Children makes sure the generator exists before it is used.
            UIElementCollection children = InternalChildren;
            IItemContainerGenerator generator = ItemContainerGenerator;
            if (count > 0)
            {
                GeneratorPosition start = generator.GeneratorPositionFromIndex(first);
                // An Offset of 0 means the item already has the container at child Index;
                // otherwise a new container belongs right after that child.
                int childIndex = start.Offset == 0 ? start.Index : start.Index + 1;
                // Passing true lets generation start at an already realized item, which
                // GenerateNext returns with isNew false, so it is kept rather than recreated.
                using (generator.StartAt(start, GeneratorDirection.Forward, true))
                {
                    for (int i = first; i <= last; i++, childIndex++)
                    {
                        bool isNew;
                        UIElement child = (UIElement)generator.GenerateNext(out isNew);
                        if (isNew)
                        {
                            if (childIndex >= children.Count)
                                AddInternalChild(child);
                            else
                                InsertInternalChild(childIndex, child);
                            generator.PrepareItemContainer(child);
                        }
                        child.Measure(new Size(availableSize.Width, _childSize));
                    }
                }
            }
            RemoveUnusedContainers(first, last);
            // An unbounded height asks for the whole list, count times ChildSize; an unbounded
            // width asks for nothing.
            return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
                double.IsInfinity(availableSize.Height) ? count * _childSize : availableSize.Height);
        }

        private void RemoveUnusedContainers(int first, int last)
        {
            UIElementCollection children = InternalChildren;
            IItemContainerGenerator generator = ItemContainerGenerator;
            // Walks backwards so that removing child i doesn't shift the children still to be
            // checked; the generator and InternalChildren are trimmed together to keep their
            // positions in step.
            for (int i = children.Count - 1; i >= 0; i--)
            {
                GeneratorPosition position = new GeneratorPosition(i, 0);
                int index = generator.IndexFromGeneratorPosition(position);
                if (index < first || index > last)
                {
                    generator.Remove(position, 1);
                    RemoveInternalChildRange(i, 1);
                }
            }
        }

        /// <summary>
        /// Places each container in its slot. A container whose item stood elsewhere slides from
        /// there; one whose item is new fades in.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            ItemContainerGenerator generator = ItemContainerGenerator.GetItemContainerGeneratorForPanel(this);
            Dictionary<object, double> seen = new Dictionary<object, double>();
            foreach (UIElement child in InternalChildren)
            {
                object item = generator.ItemFromContainer(child);
                double y = generator.IndexFromContainer(child) * _childSize;
                child.Arrange(new Rect(-_offset.X, y - _offset.Y, finalSize.Width, _childSize));

                double old;
                if (_lastPositions.TryGetValue(item, out old))
                {
                    if (old != y)
                    {
                        // Example: an item moving from index 2 to 4 with ChildSize 70 has old 140
                        // and y 280, so the transform starts at -140, drawing it at its old place,
                        // and animates to 0.
                        TranslateTransform slide = new TranslateTransform(0, old - y);
                        child.RenderTransform = slide;
                        slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, _animationLength));
                    }
                }
                else if (_lastPositions.Count > 0)
                {
                    // Fades in only when something was shown before, so the first arrange doesn't
                    // fade in every row; rows newly scrolled into view also fade in, since they
                    // weren't remembered.
                    child.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, _animationLength));
                }
                seen[item] = y;
            }
            // Only the items arranged this time are remembered, so an item that leaves the view
            // and comes back fades in again rather than sliding.
            _lastPositions.Clear();
            foreach (KeyValuePair<object, double> position in seen)
                _lastPositions[position.Key] = position.Value;
            return finalSize;
        }

        protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
        {
            switch (args.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:
                    // The generator has already dropped the containers of removed, replaced or
                    // moved items; they come out of InternalChildren at the same position so both
                    // stay aligned. Add and Reset are left to the base class and the next measure.
                    RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                    break;
            }
            base.OnItemsChanged(sender, args);
        }

        #region IScrollInfo

        private void UpdateScrollInfo(Size availableSize, int count)
        {
            Size extent = new Size(availableSize.Width, count * _childSize);
            if (extent != _extent || availableSize != _viewport)
            {
                _extent = extent;
                _viewport = availableSize;
                // Keeps the offset in range when the list or the viewport shrinks: with 5 rows of
                // 70 (extent 350) and a viewport of 300, an offset of 600 becomes 50, and a list
                // shorter than the viewport gives 0.
                _offset.Y = Math.Max(0, Math.Min(_offset.Y, _extent.Height - _viewport.Height));
                if (ScrollOwner != null)
                    ScrollOwner.InvalidateScrollInfo();
            }
        }

        public bool CanVerticallyScroll { get; set; }
        public bool CanHorizontallyScroll { get; set; }
        public ScrollViewer ScrollOwner { get; set; }
        public double ExtentWidth { get { return _extent.Width; } }
        public double ExtentHeight { get { return _extent.Height; } }
        public double ViewportWidth { get { return _viewport.Width; } }
        public double ViewportHeight { get { return _viewport.Height; } }
        public double HorizontalOffset { get { return _offset.X; } }
        public double VerticalOffset { get { return _offset.Y; } }

        /// <summary>
        /// Lines and wheel steps move by one row and pages by one viewport height; horizontal
        /// scrolling is not supported, so those members do nothing.
        /// </summary>
        public void LineUp() { SetVerticalOffset(_offset.Y - _childSize); }
        public void LineDown() { SetVerticalOffset(_offset.Y + _childSize); }
        public void PageUp() { SetVerticalOffset(_offset.Y - _viewport.Height); }
        public void PageDown() { SetVerticalOffset(_offset.Y + _viewport.Height); }
        public void MouseWheelUp() { LineUp(); }
        public void MouseWheelDown() { LineDown(); }
        public void LineLeft() { }
        public void LineRight() { }
        public void PageLeft() { }
        public void PageRight() { }
        public void MouseWheelLeft() { }
        public void MouseWheelRight() { }
        public void SetHorizontalOffset(double offset) { }

        public void SetVerticalOffset(double offset)
        {
            offset = Math.Max(0, Math.Min(offset, _extent.Height - _viewport.Height));
            // Returning early avoids a new measure when the clamped offset is unchanged, as when
            // scrolling down at the bottom.
            if (offset == _offset.Y)
                return;
            _offset.Y = offset;
            if (ScrollOwner != null)
                ScrollOwner.InvalidateScrollInfo();
            InvalidateMeasure();
        }

        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            // A visual that isn't one of this panel's containers gets Rect.Empty. Otherwise the
            // panel scrolls as little as needed: a row above the view moves to the top, and a row
            // below it moves to the bottom.
            int index = ItemContainerGenerator.GetItemContainerGeneratorForPanel(this).IndexFromContainer(visual);
            if (index < 0)
                return Rect.Empty;
            double top = index * _childSize;
            if (top < _offset.Y)
                SetVerticalOffset(top);
            else if (top + _childSize > _offset.Y + _viewport.Height)
                SetVerticalOffset(top + _childSize - _viewport.Height);
            return new Rect(0, top - _offset.Y, _viewport.Width, _childSize);
        }

        #endregion
    }
}
