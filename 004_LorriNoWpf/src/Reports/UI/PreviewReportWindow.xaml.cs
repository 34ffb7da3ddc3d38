/*
 * Hosts a paginated report in a viewer window and prints it on request. Callers may assign a print
 * queue and a print ticket first; PrintClick uses them to preset or skip the print dialog. It
 * prints the viewer's current document under the job name "Report" and reports any failure through
 * the error log and a message box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Printing;
using CyvaRio.Utils;

namespace LorriNo.Wpf.Reports.UI
{
    /// <summary>
    /// Interaction logic for PreviewReportWindow.xaml
    /// </summary>
    public partial class PreviewReportWindow : Window
    {
        private PrintTicket _printTicket = null;
        private PrintQueue _printQueue = null;

        public PreviewReportWindow()
        {
            InitializeComponent();
        }

        public IDocumentPaginatorSource Document
        {
            get { return _viewer.Document; }
            set { _viewer.Document = value; }
        }

        public PrintTicket PrintTicket
        {
            get { return _printTicket; }
            set { _printTicket = value; }
        }

        public PrintQueue PrintQueue
        {
            get { return _printQueue; }
            set { _printQueue = value; }
        }

        private void PrintClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PrintDialog printDialog = new PrintDialog();
                // A preset queue only preselects the printer, so without a ticket the user still
                // sees the dialog.
                if (_printQueue != null)
                {
                    printDialog.PrintQueue = _printQueue;
                }
                // With no ticket the user must confirm the dialog, and cancelling or closing it
                // prints nothing.
                if (_printTicket == null)
                {
                    if (printDialog.ShowDialog() == true)
                    {
                        printDialog.PrintDocument(Document.DocumentPaginator, "Report");
                    }
                }
                else
                {
                    // A preset ticket skips the dialog and prints at once.
                    printDialog.PrintTicket = _printTicket;
                    printDialog.PrintDocument(Document.DocumentPaginator, "Report");
                }
            }
            catch (System.Exception exc)
            {
                ErrorLog.LogError(exc, "Printing");
                MessageBox.Show(this, "Printing failed with error message:\n" + exc.Message, "Printing Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
