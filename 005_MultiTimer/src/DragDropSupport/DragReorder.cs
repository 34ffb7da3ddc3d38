/*
 * Lets the user reorder the items of an ItemsControl by dragging, without moving any items itself.
 * Setting the DragReorder attached property hooks the instance to the control's mouse events. A
 * left press records the start point, and a move of more than 7 units from it picks the item
 * container under that point, adds a preview adorner and an insertion-line adorner, and captures
 * the mouse. While dragging, each move repositions both adorners and asks CanDrop handlers whether
 * the drop is allowed. Releasing inside the control raises DragDropReorder with the last insertion
 * index and side, and CleanupDrag then removes the adorners and releases capture. All drag state
 * lives in the instance, so controls that share one instance also share that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace MultiTimer.DragDropSupport
{
    public class DragReorder: DependencyObject
    {
        #region Dependency Properties

        /// <summary>
        /// When true on an element inside an item, a press that lands on it, or on an ancestor
        /// below the item container, does not start a drag.
        /// </summary>
        public static readonly DependencyProperty NotDraggableProperty = DependencyProperty.RegisterAttached("NotDraggable", typeof(bool), typeof(DragReorder));
        #endregion

        #region Dependency Properties

        /// <summary>
        /// Changing the attached value detaches the old instance from the control and attaches the
        /// new one; the cast means the property only works on an ItemsControl.
        /// </summary>
        public static readonly DependencyProperty DragReorderProperty = DependencyProperty.RegisterAttached("DragReorder", typeof(DragReorder), typeof(DragReorder), new PropertyMetadata((s, e) => { if (e.OldValue != null) { ((DragReorder)e.OldValue).Detach((ItemsControl)s); } if (e.NewValue != null) { ((DragReorder)e.NewValue).Attach((ItemsControl)s); } }));
        #endregion

        #region Members

        // variables to store drag information
        private bool _dragging;

        /// <summary>
        /// Set by a left press; cleared on release, on a move without the button, or once the drag
        /// threshold is passed.
        /// </summary>
        private bool _shouldDrag;

        private DropPreviewAdorner _overlayElement;

        private InsertaionPointAdorner insertationPoint;

        private AdornerLayer _adornerLayer;
        private Point _dragStartPoint;

        /// <summary>
        /// The last index and side that were found over an item; they are reused while the pointer
        /// is over a gap between items.
        /// </summary>
        private int _lastInsertationPoint;

        private DropPosition _lastPosition;

        /// <summary>
        /// Index of the item container found under the drag start point.
        /// </summary>
        private int _draggedItemIndex;
        #endregion

        #region Events

        public event EventHandler<ReorderEventArgs> DragDropReorder;
        public event EventHandler<CanDropEventArgs> CanDrop;
        #endregion

        #region Private Fuctions

        public void Attach(ItemsControl ctrl)
        {
            ctrl.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(ctrl_PreviewMouseLeftButtonDown);
            ctrl.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(ctrl_PreviewMouseLeftButtonUp);
            ctrl.PreviewMouseMove += new MouseEventHandler(ctrl_PreviewMouseMove);
            ctrl.QueryCursor += new QueryCursorEventHandler(ctrl_QueryCursor);
            ctrl.LostMouseCapture += new MouseEventHandler(ctrl_LostMouseCapture);
        }

        public void Detach(ItemsControl ctrl)
        {
            // Removal works with new delegate objects because delegates for the same method on the
            // same instance compare equal.
            ctrl.PreviewMouseLeftButtonDown -= new MouseButtonEventHandler(ctrl_PreviewMouseLeftButtonDown);
            ctrl.PreviewMouseLeftButtonUp -= new MouseButtonEventHandler(ctrl_PreviewMouseLeftButtonUp);
            ctrl.PreviewMouseMove -= new MouseEventHandler(ctrl_PreviewMouseMove);
            ctrl.QueryCursor -= new QueryCursorEventHandler(ctrl_QueryCursor);
            ctrl.LostMouseCapture -= new MouseEventHandler(ctrl_LostMouseCapture);
        }

        public static void SetNotDraggable(Visual target, bool value)
        {
            target.SetValue(DragReorder.NotDraggableProperty, value);
        }


        public static bool GetNotDraggable(Visual target)
        {
            return (bool)target.GetValue(DragReorder.NotDraggableProperty);
        }

        public static void SetDragReorder(ItemsControl target, DragReorder value)
        {
            target.SetValue(DragReorder.DragReorderProperty, value);
        }


        public static DragReorder GetDragReorder(ItemsControl target)
        {
            return (DragReorder)target.GetValue(DragReorder.DragReorderProperty);
        }
        #endregion

        #region Event Handlers

        private void ctrl_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_dragging)
            {
                CancelDrag((ItemsControl)sender);
            }
        }

        private void CancelDrag(ItemsControl ctrl)
        {
            // cancel the move
            CleanupDrag(ctrl);
        }

        private void ctrl_QueryCursor(object sender, QueryCursorEventArgs e)
        {
            if (_dragging)
            {
                // verify that the mouse is still over the source list, if it's not then give them the red "NO" symbol
                ItemsControl ctrl = (ItemsControl)sender;
                Point pt = e.GetPosition(ctrl);
                // The bounds are checked in the control's own coordinates, so anything outside 0
                // to ActualWidth or ActualHeight counts as off the list.
                if (pt.X < 0.0f || pt.X > ctrl.ActualWidth || pt.Y < 0.0f || pt.Y > ctrl.ActualHeight)
                {
                    e.Cursor = Cursors.No;
                    e.Handled = true;
                }
            }
        }

        private void ctrl_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_shouldDrag)
            {
                // since we are in should drag mode, let's see if the mouse has moved enough to even be considered dragging
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    _shouldDrag = false;
                    return;
                }
                // lets display the adorner overlayElement
                ItemsControl ctrl = (ItemsControl)sender;
                Point pt = e.GetPosition(ctrl);
                // Straight-line distance from the press point; a move of 5 right and 5 down is
                // about 7.07 and starts a drag, while 4 and 5 gives about 6.4 and does not.
                double dragDistance = Math.Sqrt(Math.Pow(pt.X - _dragStartPoint.X, 2) + Math.Pow(pt.Y - _dragStartPoint.Y, 2));
                if (dragDistance > 7)
                {
                    _shouldDrag = false;
                    // The start point is used, not the current one, so the dragged item is the one
                    // that was pressed.
                    Visual item = GetItemAtPoint(ctrl, _dragStartPoint, true);
                    if (item == null)
                        return;
                    _draggedItemIndex = ctrl.ItemContainerGenerator.IndexFromContainer(item);
                    // The preview and insertion line live in the control's adorner layer, so they
                    // draw above the items without changing their layout.
                    _adornerLayer = AdornerLayer.GetAdornerLayer((Visual)sender);
                    insertationPoint = new InsertaionPointAdorner(ctrl);
                    _overlayElement = new DropPreviewAdorner(ctrl, (UIElement)item);
                    _adornerLayer.Add(insertationPoint);
                    _adornerLayer.Add(_overlayElement);
                    _dragging = true;

                    // Capture keeps move and release events coming when the pointer leaves the
                    // control; if it cannot be taken, the adorners are removed at once.
                    if( !ctrl.CaptureMouse() )
                        CancelDrag(ctrl);
                }
            }
            if (_dragging)
            {
                ItemsControl ctrl = (ItemsControl) sender;
                // verify that the mouse is still over the source list, if it's not then don't adorn
                Point pt = e.GetPosition(sender as ItemsControl);
                if (pt.X < 0.0f || pt.X > ctrl.ActualWidth || pt.Y < 0.0f || pt.Y > ctrl.ActualHeight)
                {
                    _overlayElement.Visibility = Visibility.Collapsed;
                    insertationPoint.Visibility = Visibility.Collapsed;
                    return;
                }
                _overlayElement.LeftOffset = pt.X;
                _overlayElement.TopOffset = pt.Y;
                int insertationIndex;
                DropPosition position;
                GetInsertationPoint(ctrl, e, out insertationIndex, out position);
                // -1 means the pointer is over no item, so the previous target is kept and the
                // line does not jump.
                if (insertationIndex == -1)
                {
                    insertationIndex = _lastInsertationPoint;
                    position = _lastPosition;
                }
                else
                {
                    _lastInsertationPoint = insertationIndex;
                    _lastPosition = position;
                }

                // When the index is past the last item, the line is placed under the last
                // container.
                if (insertationIndex >= ctrl.Items.Count)
                {
                    FrameworkElement item = (FrameworkElement)ctrl.ItemContainerGenerator.ContainerFromItem(ctrl.Items[ctrl.Items.Count - 1]);
                    insertationPoint.YPosition = GetOffset(item, ctrl).Y + item.ActualHeight;
                }
                else if (position == DropPosition.Before)
                {
                    FrameworkElement item = (FrameworkElement)ctrl.ItemContainerGenerator.ContainerFromItem(ctrl.Items[insertationIndex]);
                    insertationPoint.YPosition = GetOffset(item, ctrl).Y;
                }
                else
                {
                    FrameworkElement item = (FrameworkElement)ctrl.ItemContainerGenerator.ContainerFromItem(ctrl.Items[insertationIndex]);
                    insertationPoint.YPosition = GetOffset(item, ctrl).Y + item.ActualHeight;
                }

                // After the fallback above, the _last values equal the current index and side.
                if (OnCanDrop(ctrl, _draggedItemIndex, _lastInsertationPoint, _lastPosition))
                {
                    _overlayElement.Visibility = Visibility.Visible;
                    insertationPoint.Visibility = Visibility.Visible;
                }
                else
                {
                    _overlayElement.Visibility = Visibility.Collapsed;
                    insertationPoint.Visibility = Visibility.Collapsed;
                    // Set directly because QueryCursor only forces the No cursor when the pointer
                    // is outside the control.
                    Mouse.SetCursor(System.Windows.Input.Cursors.No);
                }
            }
        }

        private void GetInsertationPoint(ItemsControl ctrl, System.Windows.Input.MouseEventArgs e, out int underMouseIndex, out DropPosition position)
        {
            var underMouse = GetItemAtPoint(ctrl, e.GetPosition(ctrl), false);
            if(underMouse != null)
            {
                underMouseIndex =  ctrl.ItemContainerGenerator.IndexFromContainer(underMouse);
            
                // The item is split at half its height: for a 40-unit item, y 25 gives After and y
                // 20 gives Before, since 20 is not greater than 20.
                if (e.GetPosition((IInputElement)underMouse).Y > ((FrameworkElement)underMouse).ActualHeight / 2)
                    position = DropPosition.After;
                else
                    position = DropPosition.Before;
            }
            else
            {
                underMouseIndex = -1;
                position = DropPosition.Before;
            }
        }

        /// <summary>
        /// Adds up each visual's offset on the way up to parent; if parent is not an ancestor, the
        /// walk runs to the root and returns the offset from there.
        /// </summary>
        private static Vector GetOffset(Visual child, ItemsControl parent)
        {
            double x = 0, y = 0;
            while(!ReferenceEquals(child, parent) && child != null)
            {
                var offset = VisualTreeHelper.GetOffset(child);
                x += offset.X;
                y += offset.Y;
                
                child = (VisualTreeHelper.GetParent(child) as Visual);
            }

            return new Vector(x, y);
        }

        private void ctrl_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _shouldDrag = false;
            // first, determine if we released the mouse while over the element
            if (_dragging)
            {
                ItemsControl ctrl = (ItemsControl)sender;
                // verify that the mouse is still over the source list, if it's not then cancel the drag
                Point pt = e.GetPosition(ctrl);
                // A release outside the control cancels the drag without raising DragDropReorder.
                if (pt.X < 0.0f || pt.X > ctrl.ActualWidth || pt.Y < 0.0f || pt.Y > ctrl.ActualHeight)
                {
                    CancelDrag(ctrl);
                    return;
                }


                // Handlers get the last remembered index and side, which may come from an earlier
                // move over an item.
                OnDragReorder(ctrl, _draggedItemIndex, _lastInsertationPoint, _lastPosition);

                CleanupDrag(ctrl);
            }
        }

        /// <summary>
        /// _dragging is cleared first; ReleaseMouseCapture raises LostMouseCapture, and the
        /// re-entrant CancelDrag then finds nothing to do.
        /// </summary>
        private void CleanupDrag(object sender)
        {
            if (_dragging)
            {
                _dragging = false;
                _adornerLayer.Remove(_overlayElement);
                _adornerLayer.Remove(insertationPoint);
                _adornerLayer = null;
                ItemsControl ctrl = (ItemsControl)sender;
                
                ctrl.ReleaseMouseCapture();

                _overlayElement = null;
                insertationPoint = null;
            }
        }

        private static Visual GetItemAtPoint(ItemsControl ctrl, Point pt, bool stopIfUndraggable)
        {
            // Hit-tests in control coordinates, then climbs from the hit visual until it reaches a
            // visual the control knows as an item container.
            HitTestResult result = VisualTreeHelper.HitTest(ctrl, pt);
            if (result == null)
                return null;
            Visual element = result.VisualHit as Visual;
            int index = ctrl.ItemContainerGenerator.IndexFromContainer(element);
            // If no ancestor is a container of this control, element ends as null and no item is
            // returned.
            while (element != null && index == -1)
            {
                 // NotDraggable is checked on each visual before stepping up, but not on the
                 // container itself.
                 if (stopIfUndraggable && GetNotDraggable(element))
                    return null;
                
                 element = VisualTreeHelper.GetParent(element) as Visual;
                 if (element != null)
                    index = ctrl.ItemContainerGenerator.IndexFromContainer(element);

            }

            return element;
        }

        private void ctrl_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                _dragStartPoint = e.GetPosition(sender as ItemsControl);
                _shouldDrag = true;
            }
            // The press is left unhandled so the control still does its normal selection and
            // clicks.
            e.Handled = false;
        }

        protected bool OnCanDrop(ItemsControl ctrl, int dragged, int insert, DropPosition position)
        {
            CanDropEventArgs e = new CanDropEventArgs();
            e.Control = ctrl;
            e.DraggedIndex = dragged;
            e.InsertationIndex = insert;
            e.Position = position;
            // Defaults to allowed; with several handlers, whatever the last one writes wins.
            e.CanDrop = true;
            OnCanDrop(this, e);

            return e.CanDrop;
        }

        protected void OnCanDrop(object sender, CanDropEventArgs e)
        {
            if (CanDrop != null)
                CanDrop(sender, e);
        }

        protected void OnDragReorder(ItemsControl ctrl, int dragged, int insert, DropPosition position)
        {
            ReorderEventArgs e = new ReorderEventArgs();
            e.Control = ctrl;
            e.DraggedIndex = dragged;
            e.InsertationIndex = insert;
            e.Position = position;
            OnDragReorder(this, e);
        }

        /// <summary>
        /// Virtual so a subclass can act on or replace the reorder notification.
        /// </summary>
        protected virtual void OnDragReorder(object sender, ReorderEventArgs e)
        {
            if (DragDropReorder != null)
                DragDropReorder(sender, e);
        }
        #endregion


    }

}
