/*
 * Puts each visual child in its own column of a single row, adding or removing columns so their
 * count matches the child count. The column at StarPosition takes the remaining space as one star,
 * and the others size to their content. Changes to the children, Orientation or StarPosition each
 * queue a rebuild on the dispatcher rather than running it inline.
 */
namespace LorriNo.Wpf.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Threading;

    public class AutoGrid : Grid
    {
        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
            "Orientation", typeof(Orientation), typeof(AutoGrid), new PropertyMetadata(Orientation.Horizontal, OrientationChangedCallback));

        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        public static readonly DependencyProperty StarPositionProperty = DependencyProperty.Register(
            "StarPosition", typeof(int?), typeof(AutoGrid), new PropertyMetadata((int?)0, StarPositionChangedCallback));

        /// <summary>
        /// Zero-based index of the star column; null matches no column, so every column is then
        /// Auto.
        /// </summary>
        public int? StarPosition
        {
            get { return (int?)GetValue(StarPositionProperty); }
            set { SetValue(StarPositionProperty, value); }
        }


        private static void OrientationChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs ea)
        {
            ((AutoGrid)d).Refresh();
        }

        private static void StarPositionChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs ea)
        {
            ((AutoGrid)d).Refresh();
        }

        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);

            this.Refresh();
        }

        private void Refresh()
        {
            // Runs at Normal priority after the current change completes. Each queued call
            // recomputes from scratch, so several queued calls end in the same layout.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action<object>(o => RefreshInternal()), this);
        }

        private void RefreshInternal()
        {
            int children = this.VisualChildrenCount;

            if (children > this.ColumnDefinitions.Count)
            {
                for (int _ = this.ColumnDefinitions.Count; _ < children; _++)
                {
                    this.ColumnDefinitions.Add(new ColumnDefinition());
                }
            }
            else if (children < this.ColumnDefinitions.Count)
            {
                while (children < this.ColumnDefinitions.Count)
                {
                    this.ColumnDefinitions.RemoveAt(this.ColumnDefinitions.Count - 1);
                }
            }

            // Example: three children with StarPosition 1 give Auto, 1*, Auto, and the child at
            // visual index i goes to column i.
            for (int i = 0; i < this.ColumnDefinitions.Count; i++)
            {
                this.ColumnDefinitions[i].Width = this.StarPosition == i
                    ? new GridLength(1, GridUnitType.Star)
                    : GridLength.Auto;
                
                SetColumn(VisualTreeHelper.GetChild(this, i) as UIElement, i);
            }
        }
    }
}
