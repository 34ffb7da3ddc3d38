using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace LorriNo.Wpf.Controls
{
    public static class FocusTreeHelper
    {
        /// <summary>
        /// True when the keyboard focus is on the element or on one of its visual descendants.
        /// </summary>
        public static bool HasFocusInVisualTree(DependencyObject root)
        {
            DependencyObject focused = Keyboard.FocusedElement as DependencyObject;
            return focused is Visual && root is Visual && (focused == root || ((Visual)root).IsAncestorOf(focused));
        }

        /// <summary>
        /// Focuses the first focusable, visible and enabled element, depth first; false when there is none.
        /// </summary>
        public static bool SetFocusToFirstFocusableInVisualTree(DependencyObject root)
        {
            UIElement element = root as UIElement;
            if (element != null && element.Focusable && element.IsVisible && element.IsEnabled)
                return element.Focus();
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                if (SetFocusToFirstFocusableInVisualTree(VisualTreeHelper.GetChild(root, i)))
                    return true;
            }
            return false;
        }
    }
}
