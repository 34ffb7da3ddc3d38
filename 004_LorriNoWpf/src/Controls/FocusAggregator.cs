/*
 * Decorator whose IsChildFocused becomes true as keyboard focus is about to reach it or anything
 * inside it, and false as focus is about to leave such an element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorriNo.Wpf.Controls
{
    public class FocusAggregator : Decorator
    {
        public static readonly DependencyProperty IsChildFocusedProperty = DependencyProperty.Register(
            "IsChildFocused", typeof(bool), typeof(FocusAggregator));

        public bool IsChildFocused
        {
            get { return (bool)GetValue(IsChildFocusedProperty); }
            set { SetValue(IsChildFocusedProperty, value); }
        }

        /// <summary>
        /// Preview events tunnel down from the root, so this sees focus changes on any descendant;
        /// moving focus between two descendants sets false, then true.
        /// </summary>
        protected override void OnPreviewGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnPreviewGotKeyboardFocus(e);

            this.IsChildFocused = true;
        }

        protected override void OnPreviewLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnPreviewLostKeyboardFocus(e);

            this.IsChildFocused = false;
        }
    }
}
