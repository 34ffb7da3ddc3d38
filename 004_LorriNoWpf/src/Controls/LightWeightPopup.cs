using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace LorriNo.Wpf.Controls
{
    /// <summary>
    /// Shows one small popup at a time below an anchor element. The template's root gets the
    /// attached Load event once the popup's content is loaded.
    /// </summary>
    public static class LightWeightPopup
    {
        public static readonly RoutedEvent LoadEvent = EventManager.RegisterRoutedEvent(
            "Load", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(LightWeightPopup));

        public static void AddLoadHandler(DependencyObject d, RoutedEventHandler handler)
        {
            ((UIElement)d).AddHandler(LoadEvent, handler);
        }

        private static Popup _popup;
        private static DispatcherTimer _closeTimer;

        /// <summary>
        /// The popup stays open until ClosePopup is called or another popup is shown.
        /// </summary>
        public static void ShowPopup(FrameworkElement anchor, object data, DataTemplate template)
        {
            ClosePopup();
            ContentPresenter content = new ContentPresenter { Content = data, ContentTemplate = template, DataContext = data };
            content.Loaded += delegate
            {
                UIElement root = VisualTreeHelper.GetChildrenCount(content) > 0 ? VisualTreeHelper.GetChild(content, 0) as UIElement : null;
                if (root != null)
                    root.RaiseEvent(new RoutedEventArgs(LoadEvent, root));
            };
            _popup = new Popup
            {
                PlacementTarget = anchor,
                Placement = PlacementMode.Bottom,
                StaysOpen = true,
                AllowsTransparency = true,
                Child = new Border { Child = content, Background = SystemColors.WindowBrush, BorderBrush = SystemColors.ActiveBorderBrush, BorderThickness = new Thickness(1) },
                IsOpen = true
            };
        }

        /// <summary>
        /// Closes the popup by itself after autoClose, unless it was closed or replaced before.
        /// </summary>
        public static void ShowPopup(FrameworkElement anchor, object data, DataTemplate template, TimeSpan autoClose)
        {
            ShowPopup(anchor, data, template);
            Popup shown = _popup;
            _closeTimer = new DispatcherTimer { Interval = autoClose };
            _closeTimer.Tick += delegate
            {
                if (_popup == shown)
                    ClosePopup();
            };
            _closeTimer.Start();
        }

        public static void ClosePopup()
        {
            if (_closeTimer != null)
                _closeTimer.Stop();
            _closeTimer = null;
            if (_popup != null)
                _popup.IsOpen = false;
            _popup = null;
        }
    }
}
