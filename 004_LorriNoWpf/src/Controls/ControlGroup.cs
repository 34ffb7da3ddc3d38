using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LorriNo.Wpf.Controls
{
    /// <summary>
    /// ItemsControl that tags each item container with its place in the group, for styling:
    /// Standalone for a single item, otherwise Start, Middle or End.
    /// </summary>
    public class ControlGroup : ItemsControl
    {
        public enum Position
        {
            Standalone = 0,
            Start = 1,
            Middle = 2,
            End = 3
        };

        public static ControlGroup.Position GetPosition(DependencyObject d)
        {
            return (Position)d.GetValue(PositionProperty);
        }

        public static void SetPosition(DependencyObject d, Position value)
        {
            d.SetValue(PositionProperty, value);
        }

        public static readonly DependencyProperty PositionProperty = DependencyProperty.RegisterAttached(
            "Position", typeof(Position), typeof(ControlGroup));

        public ControlGroup()
        {
            this.DefaultStyleKey = typeof(ControlGroup);
            this.ItemContainerGenerator.ItemsChanged += new ItemsChangedEventHandler(ItemContainerGenerator_ItemsChanged);
        }

        void ItemContainerGenerator_ItemsChanged(object sender, ItemsChangedEventArgs e)
        {
            // Every item is recomputed on each change. For example, 3 items become Start, Middle,
            // End. The generated container is used if there is one, otherwise the item itself; a
            // plain data item without a container yet is skipped.
            for (int i = 0; i < this.Items.Count; i++)
            {
                DependencyObject d = this.ItemContainerGenerator.ContainerFromIndex(i) ?? this.Items[i] as DependencyObject;
                if (d != null)
                ControlGroup.SetPosition(d, this.Items.Count == 1 ? Position.Standalone :
                    i == 0 ? Position.Start : i == this.Items.Count - 1 ? Position.End : Position.Middle);
            }
        }
    }
}
