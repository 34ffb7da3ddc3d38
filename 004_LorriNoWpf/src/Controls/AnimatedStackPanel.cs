/*
 * Stacks visible children top to bottom and animates layout changes. A new child fades in at its
 * slot, and a child whose slot or height changes slides and resizes from its old values. A removed
 * child leaves a fading snapshot drawn where it last stood. Per-child state lives in ItemPosition
 * records keyed by element: MeasureOverride advances every animation from the wall clock,
 * ArrangeOverride places children at the animated values, and OnRender paints the removal
 * snapshots. While anything animates, a per-frame rendering handler invalidates measure and
 * visual, which drives the loop until every animation has finished.
 */
using System.Collections.Generic;
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;

namespace LorriNo.Wpf.Controls
{
    public class AnimatedStackPanel : Panel
    {
        /// <summary>
        /// Per-child animation state, created lazily on the first measure, so it is null until
        /// then.
        /// </summary>
        private Dictionary<UIElement, ItemPosition> _positions;

        /// <summary>
        /// Records of children taken out of the panel whose snapshots are still fading; each one
        /// leaves once AnimationLength has passed since its removal.
        /// </summary>
        private List<ItemPosition> _removeAnimation = new List<ItemPosition>();

        TimeSpan _animationLength = TimeSpan.FromSeconds(0.5);

        /// <summary>
        /// Whether CompositionTarget_Rendering is attached at the moment, so the static event gets
        /// at most one subscription from this panel.
        /// </summary>
        bool _inAnimation;

        public AnimatedStackPanel()
        {
            // Measure no longer runs once the panel leaves the tree, so the frame handler is
            // detached here; the next measure attaches it again if something still animates.
            Unloaded += delegate
            {
                if (_inAnimation)
                {
                    CompositionTarget.Rendering -= CompositionTarget_Rendering;
                    _inAnimation = false;
                }
            };
        }

        /// <summary>
        /// Duration of each appear, move and remove animation. Progress is recomputed from it on
        /// every frame, so a new value also changes animations already running.
        /// </summary>
        public TimeSpan AnimationLength
        {
            get { return _animationLength; }
            set { _animationLength = value; }
        }

        #region class ItemPosition
        /// <summary>
        /// Status holds one of the four constants below. Positions are y offsets from the panel's
        /// top, and -1 marks a child not laid out yet. Old values are where a move or resize
        /// started, New values are the latest measured slot, and Current values are what arrange
        /// uses now.
        /// </summary>
        private class ItemPosition
        {
            public const int Stable = 0;
            public const int Appering = 1;
            public const int Changing = 2;
            public const int Removed = 3;

            public int Status;
            public double OldPosition, NewPosition, CurrentPosition;
            public double OldHeight, CurrentHeight, NewHeight;
            public DateTime AnimationStart;
            public FrameworkElement Visual;
            public Brush VisualBrush;
        }
        #endregion

        #region Measure
        /// <summary>
        /// The returned height is the lowest animated bottom edge among children and fading
        /// snapshots, not the sum of target heights, so the panel grows and shrinks along with the
        /// motion; the width is the widest child's desired width.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            // Children present before the first measure get -1 sentinels and Stable status, so the
            // pass below snaps them to their slots without animating.
            if(_positions == null)
            {
                _positions = new Dictionary<UIElement, ItemPosition>();
                foreach(UIElement child in this.Children)
                {
                    ItemPosition pos = new ItemPosition {
                        Status = ItemPosition.Stable,
                        OldPosition = -1,
                        AnimationStart = System.DateTime.Now,
                        CurrentPosition = -1,
                        NewPosition = -1,
                        CurrentHeight = -1,
                        OldHeight = -1,
                        NewHeight = -1
                    };
                    _positions.Add(child, pos);
                }
            }
            ItemPosition value;

            // Starts with every tracked child, and each visible child is struck off. Collapsed
            // children are skipped below, so they stay here, lose their record, and fade in as new
            // when shown again.
            Dictionary<UIElement, object> deleted = new Dictionary<UIElement, object>();
            foreach(UIElement child in _positions.Keys)
                deleted.Add(child, null);

            bool inAnimation = false;
            // y is the next child's target top, max the lowest animated bottom edge, and maxWidth
            // the widest desired width.
            double y = 0, max = 0, maxWidth = 0;
            DateTime now = System.DateTime.Now;
            
            foreach(UIElement child in this.Children)
            {
                if (child.Visibility == Visibility.Collapsed)
                    continue;
                
                // Height is unbounded so each child reports its natural height, which becomes the
                // size of its target slot.
                child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
                if (_positions.TryGetValue(child, out value))
                {
                    deleted.Remove(child);
                    value.NewPosition = y;
                    value.NewHeight = child.DesiredSize.Height;
                    if(value.CurrentHeight == -1)
                    {
                        value.CurrentHeight = value.NewHeight;
                        value.OldHeight = value.NewHeight;
                    }
                    if(value.CurrentPosition == -1)
                    {
                        value.CurrentPosition = value.NewPosition;
                        value.OldPosition = value.NewPosition;
                    }

                    switch(value.Status)
                    {
                        case ItemPosition.Stable:
                            // Old values hold the last settled slot; a different target starts a
                            // move or resize timed from now.
                            if(value.OldPosition != value.NewPosition
                                || value.OldHeight != value.NewHeight)
                            {
                                inAnimation = true;
                                value.AnimationStart = DateTime.Now;
                                value.Status = ItemPosition.Changing;
                            }
                            break;
                        case ItemPosition.Appering:
                            // A fading-in child keeps to its slot while siblings above it move.
                            value.OldPosition = value.CurrentPosition = value.NewPosition;
                            value.OldHeight = value.CurrentHeight = value.NewHeight;
                            // Opacity ramps linearly, so a 0.5 s length with 0.1 s elapsed gives
                            // 0.2; once the full length has passed it is set to 1 and the child
                            // becomes Stable.
                            if(now > value.AnimationStart + _animationLength)
                            {
                                value.Status = ItemPosition.Stable;
                                value.OldPosition = value.NewPosition;
                                value.CurrentPosition = value.NewPosition;
                                child.Opacity = 1;
                            }
                            else
                            {
                                inAnimation = true;
                                child.Opacity = Math.Min(1,
                                    (now - value.AnimationStart).TotalSeconds / _animationLength.TotalSeconds);
                            }
                            break;
                        // Linear interpolation from Old toward the latest New: Old 0, New 100, a
                        // 0.5 s length and 0.25 s elapsed give 50. If the target moves again
                        // mid-slide, the clock is not restarted; the slide simply heads for the
                        // new target.
                        case ItemPosition.Changing:
                            if(now > value.AnimationStart + _animationLength)
                            {
                                value.Status = ItemPosition.Stable;
                                value.OldPosition = value.NewPosition;
                                value.OldHeight = value.NewHeight;
                                value.CurrentPosition = value.NewPosition;
                                value.CurrentHeight = value.NewHeight;
                            }
                            else
                            {
                                inAnimation = true;
                                value.CurrentPosition = value.OldPosition
                                    + (value.NewPosition - value.OldPosition)
                                        * ((now - value.AnimationStart).TotalSeconds / _animationLength.TotalSeconds);
                                value.CurrentHeight = value.OldHeight
                                    + (value.NewHeight - value.OldHeight)
                                        * ((now - value.AnimationStart).TotalSeconds / _animationLength.TotalSeconds);
                            }
                            break;
                    }
                    max = Math.Max(max, value.CurrentPosition + value.CurrentHeight);
                }
                else
                {
                    // An unknown child appears at its slot with opacity 0 and only fades in, since
                    // its Current and New values already match.
                    value = new ItemPosition {
                        Status = ItemPosition.Appering,
                        OldPosition = 0,
                        AnimationStart = DateTime.Now,
                        CurrentPosition = y,
                        NewPosition = y,
                        CurrentHeight = child.DesiredSize.Height,
                        OldHeight = child.DesiredSize.Height,
                        NewHeight = child.DesiredSize.Height
                    };
                    child.Opacity = 0;
                    inAnimation = true;
                    _positions.Add(child, value);
                    max = Math.Max(max, value.CurrentPosition 
                        + child.DesiredSize.Height);
                }

                // Targets advance by the desired height, not the animated one, so they describe
                // the final layout.
                y += child.DesiredSize.Height;
                maxWidth = Math.Max(child.DesiredSize.Width, maxWidth);
            }
            // A removed child's record keeps living in _removeAnimation when
            // OnVisualChildrenChanged put it there, so dropping its key here does not end its
            // fade.
            foreach(UIElement child in deleted.Keys)
            {
                _positions.Remove(child);
            }
            List<ItemPosition> killList = new List<ItemPosition>();
            // Running snapshots keep the panel tall enough to show them. Finished ones are
            // collected and removed after the loop, because a list cannot change while it is being
            // enumerated.
            foreach (ItemPosition pos in _removeAnimation)
            {
                if (pos.AnimationStart + _animationLength > now)
                {
                    inAnimation = true;
                    max = Math.Max(max, pos.CurrentPosition + pos.Visual.Height);
                }
                else
                {
                    killList.Add(pos);
                }
            }
            foreach (ItemPosition pos in killList)
            {
                _removeAnimation.Remove(pos);
                // The snapshot is done, so the visual sizes to its content again if added back.
                pos.Visual.ClearValue(HeightProperty);
                pos.Visual.ClearValue(WidthProperty);
            }
            // Attach on the first animating pass and detach on the first pass with nothing left.
            if(inAnimation && !_inAnimation)
            {
                CompositionTarget.Rendering += CompositionTarget_Rendering;
                _inAnimation = true;
            }
            if(!inAnimation && _inAnimation)
            {
                CompositionTarget.Rendering -= CompositionTarget_Rendering;
                _inAnimation = false;
            }
            return new Size(maxWidth, max);
        }

        /// <summary>
        /// Each rendered frame asks for a new measure and render, which moves every animation
        /// forward to the current time.
        /// </summary>
        void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            InvalidateMeasure();
            InvalidateVisual();
        } 
        #endregion

        #region Arrange
        /// <summary>
        /// Gives each visible child the full width at its animated top and height, relying on
        /// MeasureOverride to have made a record for it. The returned height never drops below
        /// finalSize.Height.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            double max = 0;
            foreach(UIElement child in this.Children)
            {
                if (child.Visibility == Visibility.Collapsed)
                    continue;
                ItemPosition position = _positions[child];
                child.Arrange(new Rect(
                    0,
                    position.CurrentPosition, 
                    finalSize.Width, position.CurrentHeight));

                max = Math.Max(max, 
                    position.CurrentPosition + position.CurrentHeight);
            }
            foreach (ItemPosition pos in _removeAnimation)
            {
                max = Math.Max(max, pos.CurrentPosition + pos.Visual.Height);
            }
            return new Size(finalSize.Width, Math.Max(max, finalSize.Height));
        }
        #endregion

        #region TargetVisualsChanged
        /// <summary>
        /// When a tracked child leaves, its size is pinned to its actual size and captured in a
        /// VisualBrush, and its record moves to _removeAnimation at its last CurrentPosition.
        /// Before the first measure there are no records, so removals then are not animated.
        /// </summary>
        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            FrameworkElement removedUI = visualRemoved as FrameworkElement;
            ItemPosition value;
            if (removedUI != null && _positions != null)
            {
                if (_positions.TryGetValue(removedUI, out value))
                {
                    value.AnimationStart = DateTime.Now;
                    value.Status = ItemPosition.Removed;
                    removedUI.Height = removedUI.ActualHeight;
                    removedUI.Width = removedUI.ActualWidth;
                    value.Visual = removedUI;
                    value.VisualBrush = new VisualBrush(removedUI) {
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center,
                        Stretch = Stretch.None,
                        TileMode = TileMode.None  
                    };
                    _removeAnimation.Add(value);
                }
            }
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);
        }
        #endregion

        #region Rendering
        /// <summary>
        /// Paints each removal snapshot where the child stood, with the brush opacity falling from
        /// 1 to 0 over AnimationLength.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            DateTime now = System.DateTime.Now;
            foreach (ItemPosition pos in _removeAnimation)
            {
                pos.VisualBrush.Opacity = 1 - Math.Min(1,
                    (now - pos.AnimationStart).TotalSeconds / _animationLength.TotalSeconds);
                dc.DrawRectangle(pos.VisualBrush, null, new Rect(0, pos.CurrentPosition, pos.Visual.Width, pos.Visual.Height + 8));
            }
        }
        #endregion

        /// <summary>
        /// Drops all pending snapshots, so the next render draws none of them and measure stops
        /// reserving height for them.
        /// </summary>
        public void ClearAnimations()
        {
            _removeAnimation.Clear();
        }
    }
}
