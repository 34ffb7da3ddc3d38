/*
 * Converts a single hot-key modifier value to its display label and back for WPF binding. Convert
 * returns an empty string for a non-modifier or for any value other than the four named ones.
 * ConvertBack maps unrecognised text, including null, to NoMod, so only Alt, Ctrl, Shift and
 * Windows survive a round trip.
 */
using LorriNo.Wpf.Controls;
using System;
using System.Globalization;
using System.Windows.Data;

namespace MultiTimer
{
    class HotKeyModConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Input that is not a modifier, such as null while a binding is being set up, shows as
            // blank instead of throwing.
            if (!(value is GlobalHotkeyManager.KeyModifiers)) { return ""; }
            GlobalHotkeyManager.KeyModifiers k = (GlobalHotkeyManager.KeyModifiers)value;
            switch (k)
            {
                case GlobalHotkeyManager.KeyModifiers.Alt:
                    return "Alt";
                case GlobalHotkeyManager.KeyModifiers.Control:
                    return "Ctrl";
                case GlobalHotkeyManager.KeyModifiers.Shift:
                    return "Shift";
                case GlobalHotkeyManager.KeyModifiers.Windows:
                    return "Windows";
                default:
                    return "";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The `as` cast turns non-string input into null, which falls through to the default
            // branch.
            switch ((value as string))
            {
                case "Alt":
                    return GlobalHotkeyManager.KeyModifiers.Alt;
                case "Ctrl":
                    return GlobalHotkeyManager.KeyModifiers.Control;
                case "Shift":
                    return GlobalHotkeyManager.KeyModifiers.Shift;
                case "Windows":
                    return GlobalHotkeyManager.KeyModifiers.Windows;
                default:
                    return GlobalHotkeyManager.KeyModifiers.NoMod;
            }
        }
    }
}
