/*
 * Asks the user for one string in a modal window and returns the entered text, or null if the
 * dialog is not accepted. The static ShowDialog builds the window, hides any optional text block
 * left empty, and stores an optional validation callback. Ok_Click runs that callback before
 * closing the window with a true result.
 */
using System.Windows;
using System.Windows.Controls;

namespace MultiTimer
{
    /// <summary>
    /// Interaction logic for GetString.xaml
    /// </summary>
    public partial class GetString : Window
    {
        /// <summary>
        /// Returning false keeps the dialog open and refocuses the input box; a null callback
        /// accepts any text.
        /// </summary>
        public delegate bool ValidationFunction(GetString sender, string str);
        private ValidationFunction _validateInput;

        /// <summary>
        /// Being private, this constructor leaves the static ShowDialog as the only way to create
        /// the dialog.
        /// </summary>
        private GetString()
        {
            InitializeComponent();
        }

        private void GetString_Loaded(object sender, RoutedEventArgs e)
        {
            WpfHelper.RemoveMinMax(this);
            _value.Focus();
            // Fixing Width at its laid-out value before switching SizeToContent to Height keeps
            // the width fixed while the height still follows the content.
            this.Width = this.ActualWidth;
            this.SizeToContent = System.Windows.SizeToContent.Height;
        }


        public static string ShowDialog(Window owner, string title, string text, string prompt, string example, string moreInfo, ValidationFunction validateInput)
        {
            GetString dlg = new GetString();
            dlg.Owner = owner;
            dlg.Title = title;
            dlg._text.Text = text;
            if (string.IsNullOrEmpty(text))
                dlg._text.Visibility = Visibility.Collapsed;
            dlg._prompt.Text = prompt;
            dlg._example.Text = example;
            if (string.IsNullOrEmpty(example))
                dlg._example.Visibility = Visibility.Collapsed;
            dlg._moreInfo.Text = moreInfo;
            if (string.IsNullOrEmpty(moreInfo))
                dlg._moreInfo.Visibility = Visibility.Collapsed;
            dlg._validateInput = validateInput;
            bool? result = dlg.ShowDialog();
            // Only Ok_Click sets DialogResult to true; Cancel or closing the window yields false
            // or null, so the method returns null.
            if (result.GetValueOrDefault() && result != null)
                return dlg._value.Text;
            else
                return null;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (_validateInput != null && !_validateInput(this, _value.Text))
            {
                _value.Focus();
                return;
            }
            DialogResult = true;
        }

    }
}
