/*
 * Adds two features to a window: a templated button that opens an application menu, and a
 * ZoomScale value driven by Ctrl and the mouse wheel. OnApplyTemplate wires the button; its first
 * click builds the menu through the overridable InitializeApplicationMenu, and every click opens
 * the menu below the button. Each ZoomScale change, whether from the wheel or from code, raises
 * ZoomScaleChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace LorriNo.Wpf.CustomChrome
{
    /// <summary>
    /// A window whose template (Themes/Generic.xaml) adds an application-menu button; Ctrl and
    /// the mouse wheel set ZoomScale, which the window's content applies where it chooses.
    /// </summary>
    [TemplatePart(Name = "PART_ApplicationMenuButton", Type = typeof(ButtonBase))]
    public class AdvancedWindow : Window
    {
        /// <summary>
        /// Defaults to 1.0; the callback runs only when the value actually changes, and it forwards
        /// that change as ZoomScaleChanged.
        /// </summary>
        public static readonly DependencyProperty ZoomScaleProperty = DependencyProperty.Register(
            "ZoomScale", typeof(double), typeof(AdvancedWindow),
            new FrameworkPropertyMetadata(1.0, (d, e) => ((AdvancedWindow)d).OnZoomScaleChanged()));

        private AdvancedMenu _applicationMenu;

        static AdvancedWindow()
        {
            // Makes the window look up its default style, and so its template with
            // PART_ApplicationMenuButton, under the AdvancedWindow type key rather than under
            // Window's.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AdvancedWindow), new FrameworkPropertyMetadata(typeof(AdvancedWindow)));
        }

        public double ZoomScale
        {
            get { return (double)GetValue(ZoomScaleProperty); }
            set { SetValue(ZoomScaleProperty, value); }
        }

        public event EventHandler ZoomScaleChanged;

        private void OnZoomScaleChanged()
        {
            if (ZoomScaleChanged != null)
                ZoomScaleChanged(this, EventArgs.Empty);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The part is optional: a template without a ButtonBase of that name simply has no
            // menu button.
            ButtonBase menuButton = GetTemplateChild("PART_ApplicationMenuButton") as ButtonBase;
            if (menuButton != null)
                menuButton.Click += (sender, e) => ShowApplicationMenu((UIElement)sender);
        }

        private void ShowApplicationMenu(UIElement button)
        {
            // Built once and reused, so the items added in InitializeApplicationMenu stay in place
            // between openings.
            if (_applicationMenu == null)
            {
                _applicationMenu = new AdvancedMenu();
                InitializeApplicationMenu(_applicationMenu);
            }
            _applicationMenu.PlacementTarget = button;
            _applicationMenu.Placement = PlacementMode.Bottom;
            _applicationMenu.IsOpen = true;
        }

        /// <summary>
        /// Called once, when the application menu is first opened, to fill it.
        /// </summary>
        protected virtual void InitializeApplicationMenu(AdvancedMenu menu)
        {
        }

        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            base.OnPreviewMouseWheel(e);
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
                return;
            // Each wheel event, whatever the size of its Delta, multiplies by 1.1 going up or
            // divides by 1.1 going down, clamped to 0.5 to 3: from 1.0, one step up gives 1.1 and
            // one step down about 0.909. Marking the event handled keeps scroll viewers in the
            // content from scrolling as well.
            ZoomScale = Math.Max(0.5, Math.Min(3, ZoomScale * (e.Delta > 0 ? 1.1 : 1 / 1.1)));
            e.Handled = true;
        }
    }
}
