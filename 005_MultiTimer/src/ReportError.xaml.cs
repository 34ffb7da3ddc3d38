/*
 * Dialog that shows an error text and an e-mail field. It becomes its own DataContext on Loaded,
 * so values assigned to ErrorText and EMail before the window shows are what its bindings read,
 * and OK closes it with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MultiTimer {
    /// <summary>
    /// Interaction logic for ReportError.xaml
    /// </summary>
    public partial class ReportError : Window {
        string _errorText;
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        string _email = String.Empty;

        public ReportError() {
            InitializeComponent();
            Loaded += new RoutedEventHandler(ReportError_Loaded);
        }

        void ReportError_Loaded(object sender, RoutedEventArgs e) {
            DataContext = this;
        }

        public string EMail { get { return _email; } set { _email = value; } }

        public string ErrorText {
            get { return _errorText; }
            set { _errorText = value; }
        }

        private void Ok_Click(object sender, RoutedEventArgs e) {
            DialogResult = true;
        }
    }
}
