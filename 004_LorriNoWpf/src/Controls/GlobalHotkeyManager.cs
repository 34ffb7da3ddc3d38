/*
 * Registers hotkeys with Windows against a window's handle and runs the matching handler when that
 * window receives WM_HOTKEY. RegisterHotkey hooks each window's HwndSource once, gives the hotkey
 * a fresh id and, when Windows accepts it, stores the handler and the handle under that id.
 * WndProc looks the id up in the handler table, and ClearHotkeys unregisters every stored id with
 * its handle and empties both tables.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace LorriNo.Wpf.Controls
{
    /// <summary>
    /// Registers system-wide hotkeys for a window and calls their handlers when Windows reports
    /// WM_HOTKEY.
    /// </summary>
    public class GlobalHotkeyManager
    {
        /// <summary>
        /// The Win32 MOD_* values, since the settings store them as a number.
        /// </summary>
        [Flags]
        public enum KeyModifiers
        {
            NoMod = 0,
            Alt = 1,
            Control = 2,
            Shift = 4,
            Windows = 8
        }

        private const int WM_HOTKEY = 0x0312;

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// Keyed by the id passed to RegisterHotKey; _windows keeps the handle each id was
        /// registered on, since UnregisterHotKey needs both.
        /// </summary>
        private readonly Dictionary<int, EventHandler> _handlers = new Dictionary<int, EventHandler>();
        private readonly Dictionary<int, IntPtr> _windows = new Dictionary<int, IntPtr>();
        /// <summary>
        /// The sources already hooked, so registering several hotkeys on one window adds WndProc to
        /// it only once.
        /// </summary>
        private readonly List<HwndSource> _hooked = new List<HwndSource>();
        private int _nextId = 1;

        public void ClearHotkeys()
        {
            foreach (KeyValuePair<int, IntPtr> hotkey in _windows)
                UnregisterHotKey(hotkey.Value, hotkey.Key);
            _windows.Clear();
            _handlers.Clear();
        }

        /// <summary>
        /// The window must already be shown, so that PresentationSource.FromVisual finds its
        /// HwndSource.
        /// </summary>
        public void RegisterHotkey(Window w, Key key, KeyModifiers mods, EventHandler handler)
        {
            HwndSource source = (HwndSource)PresentationSource.FromVisual(w);
            if (!_hooked.Contains(source))
            {
                source.AddHook(WndProc);
                _hooked.Add(source);
            }
            // Ids start at 1 and only grow, so no two registrations share an id, even after
            // ClearHotkeys. When Windows refuses the combination, nothing is stored, the handler
            // is never called, and the id stays used up.
            int id = _nextId++;
            if (RegisterHotKey(source.Handle, id, (uint)mods, (uint)KeyInterop.VirtualKeyFromKey(key)))
            {
                _handlers[id] = handler;
                _windows[id] = source.Handle;
            }
        }

        /// <summary>
        /// For WM_HOTKEY, wParam carries the id given at registration. Zero is returned for every
        /// message, and only a known hotkey is marked handled, so all other messages reach the
        /// window as usual.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            EventHandler handler;
            if (msg == WM_HOTKEY && _handlers.TryGetValue(wParam.ToInt32(), out handler))
            {
                handler(this, EventArgs.Empty);
                handled = true;
            }
            return IntPtr.Zero;
        }
    }
}
