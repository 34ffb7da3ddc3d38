/*
 * Edits application settings in a dialog. The constructor copies each ApplicationData value into
 * its control after InitializeComponent has created the controls, and Ok_Click copies every
 * control back and closes with a true result. No setting edited here is written before OK. Combo
 * boxes hold label/value pairs, so the labels are shown while the stored values stay numbers or
 * enum members. Update checks run on demand through a controller made by a factory.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using LorriNo.Core.ActionInterfaces;

namespace MultiTimer
{
    /// <summary>
    /// The settings that have no other editor: window behaviour, pausing with the screen saver,
    /// comment prompts, the hotkeys and automatic updates.
    /// </summary>
    public partial class OptionsWindow : Window
    {
        private readonly IFactory<UpdatesController> _updateFactory;

        public OptionsWindow(IFactory<UpdatesController> updateFactory)
        {
            _updateFactory = updateFactory;
            InitializeComponent();

            // The same three choices serve both the close box and the minimize box.
            var actions = new[]
            {
                new KeyValuePair<string, CloseAndMinimizeAction>("Close yaTimer", CloseAndMinimizeAction.Close),
                new KeyValuePair<string, CloseAndMinimizeAction>("Minimize to the taskbar", CloseAndMinimizeAction.Minimize),
                new KeyValuePair<string, CloseAndMinimizeAction>("Hide in the tray", CloseAndMinimizeAction.TrayIcon)
            };
            SetChoices(_closeAction, actions, ApplicationData.CloseAction);
            SetChoices(_minimizeAction, actions, ApplicationData.MinimizeAction);
            // Stored as 0, 1 or 2, in the order listed.
            SetChoices(_askForComment, new[]
            {
                new KeyValuePair<string, int>("Never", 0),
                new KeyValuePair<string, int>("When a task starts", 1),
                new KeyValuePair<string, int>("When a task stops", 2)
            }, ApplicationData.AskForCommentOn);
            // The stored frequency is the day count beside each label: 1, 7 or 30.
            SetChoices(_updateFrequency, new[]
            {
                new KeyValuePair<string, int>("day", 1),
                new KeyValuePair<string, int>("week", 7),
                new KeyValuePair<string, int>("month", 30)
            }, ApplicationData.UpdateFreq);

            _alwaysShowTrayIcon.IsChecked = ApplicationData.AlwaysShowTrayIcon;
            _countdownBalloon.IsChecked = ApplicationData.AlwaysPopUpCountdownBalloon;
            _stopOnScreenSaver.IsChecked = ApplicationData.StopOnScreenSaver;
            _startOnScreenSaver.IsChecked = ApplicationData.StartOnScreenSaver;
            _autoUpdate.IsChecked = ApplicationData.AutoUpdateEnabled;

            // GetHotkeys and SetHotkeys take the four hotkeys in the same order: show, list, stop,
            // restart.
            ApplicationData.HotkeysData show, list, stop, restart;
            ApplicationData.GetHotkeys(out show, out list, out stop, out restart);
            LoadHotkey(_hotkeyShow, show);
            LoadHotkey(_hotkeyList, list);
            LoadHotkey(_hotkeyStop, stop);
            LoadHotkey(_hotkeyRestart, restart);
        }

        /// <summary>
        /// Lists the choices by name and selects the one with the current value.
        /// </summary>
        private static void SetChoices<T>(System.Windows.Controls.ComboBox box, KeyValuePair<string, T>[] choices, T current)
        {
            box.ItemsSource = choices;
            box.DisplayMemberPath = "Key";
            // FindIndex gives -1 when the stored value matches no choice, and Math.Max turns that
            // into the first entry. For example, an UpdateFreq of 14 selects "day", and OK would
            // then save 1.
            box.SelectedIndex = Math.Max(0, Array.FindIndex(choices, c => EqualityComparer<T>.Default.Equals(c.Value, current)));
        }

        private static T Chosen<T>(System.Windows.Controls.ComboBox box)
        {
            // SetChoices always selects an entry, so SelectedItem holds a pair of the type the box
            // was filled with, and T must match that type for the cast to succeed.
            return ((KeyValuePair<string, T>)box.SelectedItem).Value;
        }

        private static void LoadHotkey(HotKeyControl control, ApplicationData.HotkeysData hotkey)
        {
            control.ShortcutEnabled = hotkey.Enabled;
            control.SelectedKey = hotkey.Key;
            control.Modifiers = hotkey.Modifiers;
        }

        private static ApplicationData.HotkeysData SavedHotkey(HotKeyControl control)
        {
            // Copies the control's three values back into a new hotkey record.
            return new ApplicationData.HotkeysData { Enabled = control.ShortcutEnabled, Key = control.SelectedKey, Modifiers = control.Modifiers };
        }

        private void CheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            // The check runs at once through a new controller on each click, independent of OK.
            _updateFactory.Create().CheckForUpdates(true);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            ApplicationData.CloseAction = Chosen<CloseAndMinimizeAction>(_closeAction);
            ApplicationData.MinimizeAction = Chosen<CloseAndMinimizeAction>(_minimizeAction);
            ApplicationData.AskForCommentOn = Chosen<int>(_askForComment);
            ApplicationData.UpdateFreq = Chosen<int>(_updateFrequency);
            // IsChecked is a nullable bool, so only a definite true counts as on.
            ApplicationData.AlwaysShowTrayIcon = _alwaysShowTrayIcon.IsChecked == true;
            ApplicationData.AlwaysPopUpCountdownBalloon = _countdownBalloon.IsChecked == true;
            ApplicationData.StopOnScreenSaver = _stopOnScreenSaver.IsChecked == true;
            ApplicationData.StartOnScreenSaver = _startOnScreenSaver.IsChecked == true;
            ApplicationData.AutoUpdateEnabled = _autoUpdate.IsChecked == true;
            ApplicationData.SetHotkeys(SavedHotkey(_hotkeyShow), SavedHotkey(_hotkeyList), SavedHotkey(_hotkeyStop), SavedHotkey(_hotkeyRestart));
            // Setting DialogResult closes the window that ShowDialog opened and reports acceptance
            // to the caller.
            DialogResult = true;
        }
    }
}
