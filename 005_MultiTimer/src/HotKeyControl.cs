/*
 * A WPF user control that picks a hotkey and exposes it as bindable properties: an enabled flag, a
 * name, the key, the modifiers and a display string. When the user presses a key, the key-down
 * handler stores it in SelectedKey, but it ignores modifier, navigation and toggle keys. Any
 * change to SelectedKey, whether from typing or from a binding, runs a static callback. The
 * callback converts the new key to text and writes it to DisplayString, so the two stay in step.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using LorriNo.Wpf.Controls;

namespace MultiTimer
{
    /// <summary>
    /// Interaction logic for HotKeyControl.xaml
    /// </summary>
    public partial class HotKeyControl : UserControl
    {
        /// <summary>
        /// Defaults to false and binds two-way by default, so toggling it writes back to the bound
        /// source.
        /// </summary>
        public static readonly DependencyProperty ShortcutEnabledProperty =
            DependencyProperty.Register("ShortcutEnabled",
            typeof(Boolean), typeof(HotKeyControl), new FrameworkPropertyMetadata(false,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty ShortcutNameProperty =
            DependencyProperty.Register("ShortcutName",
            typeof(String), typeof(HotKeyControl));

        /// <summary>
        /// Defaults to Key.None; the change callback fires only when the value actually changes.
        /// </summary>
        public static readonly DependencyProperty SelectedKeyProperty =
            DependencyProperty.Register("SelectedKey",
            typeof(Key), typeof(HotKeyControl), 
            new FrameworkPropertyMetadata(Key.None,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            SelectedKeyChangedCallback));

        /// <summary>
        /// Defaults to Control and binds two-way by default.
        /// </summary>
        public static readonly DependencyProperty ModifiersProperty =
            DependencyProperty.Register("Modifiers",
            typeof(GlobalHotkeyManager.KeyModifiers), typeof(HotKeyControl),
            new FrameworkPropertyMetadata(GlobalHotkeyManager.KeyModifiers.Control,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Has no metadata, so it stays null until SelectedKey first changes from Key.None.
        /// </summary>
        public static readonly DependencyProperty DisplayStringProperty =
            DependencyProperty.Register("DisplayString", typeof(String), typeof(HotKeyControl));

        public bool ShortcutEnabled
        {
            get { return (bool)GetValue(ShortcutEnabledProperty); }
            set { SetValue(ShortcutEnabledProperty, value); }
        }

        public String ShortcutName
        {
            get { return (String)GetValue(ShortcutNameProperty); }
            set { SetValue(ShortcutNameProperty, value); }
        }

        public Key SelectedKey
        {
            get { return (Key)GetValue(SelectedKeyProperty); }
            set { SetValue(SelectedKeyProperty, value); }
        }

        public GlobalHotkeyManager.KeyModifiers Modifiers
        {
            get { return (GlobalHotkeyManager.KeyModifiers)GetValue(ModifiersProperty); }
            set { SetValue(ModifiersProperty, value); }
        }

        public String DisplayString
        {
            get { return (string)GetValue(DisplayStringProperty); }
            set { SetValue(DisplayStringProperty, value); }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public HotKeyControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The strings to use in the modifier dropdown
        /// </summary>
        public IList<String> AllModifiers { get { return new String[] { "Alt", "Ctrl", "Windows" }; } }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Key.System covers Alt combinations, because WPF reports a key held with Alt as
            // Key.System, so those presses are ignored too.
            var skipKeys = new List<Key>
                    {
                        Key.Tab, Key.Return, Key.Escape, Key.System,                 // Various input
                        Key.LeftAlt, Key.LeftCtrl, Key.LeftShift, Key.LWin,          // Left-side modifiers
                        Key.RightAlt, Key.RightCtrl, Key.RightShift, Key.RWin,       // Right-side modifiers
                        Key.Capital, Key.Capital, Key.NumLock, Key.Scroll, Key.Pause, Key.Snapshot // Toggle keys
                    };

            // Skipped keys are left unhandled, so the text box still processes them and Tab can
            // move focus.
            if (skipKeys.Contains(e.Key))
                return;

            SelectedKey = e.Key;
            // Marking the preview event handled stops the text box from inserting the typed
            // character.
            e.Handled = true;
        }

        /// <summary>
        /// Runs for every change of SelectedKey, so DisplayString follows bound updates as well as
        /// typing; for example, Key.F5 becomes "F5".
        /// </summary>
        private static void SelectedKeyChangedCallback(DependencyObject me, DependencyPropertyChangedEventArgs e)
        {
            var converter = new KeyConverter();
            ((HotKeyControl)me).DisplayString = converter.ConvertToString(e.NewValue);
        }
    }
}
