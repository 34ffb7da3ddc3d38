/*
 * Shows a modal window for entering a time span as text, next to an old value, with radio buttons
 * that choose a mode. Value and OldValue convert between TimeSpan and the text boxes through
 * TimeSpanStringUtil. OK closes the window only when the entered text parses.
 */
using System;


using LorriNo.Core.Utils;
using System.Windows;
using System.Windows.Controls;

namespace MultiTimer
{
    /// <summary>
    /// Interaction logic for GetTime.xaml
    /// </summary>
    public partial class GetTime : Window
    {
        public GetTime()
        {
            InitializeComponent();
        }

        public TimeSpan Value { get { return TimeSpanStringUtil.ParseTimeSpan(ValueText.Text); } set { ValueText.Text = TimeSpanStringUtil.TimeSpanToString(value); } }
        public TimeSpan OldValue { get { return TimeSpanStringUtil.ParseTimeSpan(OldValueText.Text); } set { OldValueText.Text = TimeSpanStringUtil.TimeSpanToString(value); } }
        /// <summary>
        /// Set gives 2 and Sub gives 1, with Set checked first. Any other state gives 0.
        /// </summary>
        public int Mode { get { if (SetRadio.IsChecked == true) return 2; if (SubRadio.IsChecked == true) return 1; return 0; } }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The parsed result is discarded because this is only a format check; callers read
                // Value, which parses again. Only FormatException is caught here.
                TimeSpanStringUtil.ParseTimeSpan(ValueText.Text);
                DialogResult = true;
                return;
            }
            catch (FormatException)
            {
                MessageBox.Show("The time you entered is not valid\nThe time must be in the form hours:minutes:seconds", "Invalid Value", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
