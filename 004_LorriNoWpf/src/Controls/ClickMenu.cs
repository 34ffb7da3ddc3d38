/*
 * Attached flag that makes a Button open its ContextMenu on an ordinary click. Turning the flag on
 * subscribes one shared Click handler, and turning it off unsubscribes it.
 */
using System.Windows.Controls;
using System.Windows;

namespace LorriNo.Wpf.Controls
{
    public class ClickMenu
    {
        public static void SetMenu(Button element, bool value)
        {
            element.SetValue(MenuProperty, value);
        }

        public static bool GetMenu(Button element)
        {
            return (bool)element.GetValue(MenuProperty);
        }

        public static readonly DependencyProperty MenuProperty = DependencyProperty.RegisterAttached(
            "Menu", typeof(bool), typeof(ClickMenu), new PropertyMetadata(MenuChangedCallback));

        private static void MenuChangedCallback(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            // Only real false-to-true and true-to-false changes act, so this code never adds the
            // handler twice to one button.
            if ((bool)e.NewValue && !(bool)e.OldValue)
            {
                ((Button)element).Click += ButtonClick;
            }
            else if (!(bool)e.NewValue && (bool)e.OldValue)
            {
                ((Button)element).Click -= ButtonClick;
            }
        }

        private static void ButtonClick(object sender, RoutedEventArgs e)
        {
            var menu = ((Button)sender).ContextMenu;
            if (menu != null)
                menu.IsOpen = true;
        }
    }
}
