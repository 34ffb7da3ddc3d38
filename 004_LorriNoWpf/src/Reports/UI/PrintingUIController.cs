/*
 * Gathers print and export choices on the UI thread, renders the report on a background STA
 * thread, and then delivers the result on the owner window's dispatcher. Print picks the page size
 * and, when needed, shows the print dialog. RenderReport then asks for an output file and builds a
 * RenderingWorker. For every target except Control, a modal progress window starts that worker
 * once it is ready. The worker's thread runs ReportGenerator; document targets render into a
 * WpfPrintDocument, whose callback then previews, prints or writes XPS on the UI thread. The
 * PageSettings in _settings, plus any ticket and queue from the dialog, are handed from Print to
 * the worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Printing;
using System.Threading;
using System.Windows.Xps.Packaging;
using System.Windows.Xps;
using System.Diagnostics;
using LorriNo.Wpf.Reports.WpfGraphics;
using LorriNo.Wpf.CommonDialogs;
using LorriNo.Wpf.Reports.AbstractGraphics;
using LorriNo.Wpf.Reports.UI;
using CyvaRio.Utils;
using LorriNo.Core.IoC;
using System.Windows.Controls;
using LorriNo.Wpf.Reports.DataExport;
using System.Windows.Documents;
using System.Windows.Threading;

namespace LorriNo.Wpf.Reports.UI
{
    public class PrintingUIController
    {
        /// <summary>
        /// Chooses the output: a preview window, a printer, an XPS file, a data file written by an
        /// exporter, or the first page passed to ProcessFirstPage.
        /// </summary>
        public enum RenderTarget
        {
            Preview, Printer, Xps, Csv, Control
        }

        /// <summary>
        /// Holds the choices made by one RenderReport call and runs the matching generator call on
        /// its own thread.
        /// </summary>
        class RenderingWorker
        {
            /// <summary>
            /// Created only in Start, so Wait must not be called before Start.
            /// </summary>
            Thread _worker;

            IRendererSource _renderer;

            RenderTarget _target;

            /// <summary>
            /// Must be set before Start; the Csv and document paths call it without a null check,
            /// and the catch reports through it only when it is set.
            /// </summary>
            IRenderProgress _progress;

            PageSettings _settings;

            /// <summary>
            /// Ticket and queue stay null unless Print showed the print dialog.
            /// </summary>
            System.Printing.PrintTicket _ticket;

            PrintQueue _queue;

            Window _uiOwner;

            PrintingUIController _controller;

            /// <summary>
            /// Each of these is set only for its own target, Csv or Xps, and is null otherwise.
            /// </summary>
            string _targetCsvName;

            string _targetXpsName;

            IReportDataExport _targetDataExporter;

            public RenderingWorker(PrintingUIController controller, Window uiOwner, IRendererSource renderer, RenderTarget target, PageSettings settings, PrintTicket ticket, PrintQueue queue,
                string targetCsvName, string targetXpsName, IReportDataExport targetDataExporter)
            {
                _controller = controller;
                _uiOwner = uiOwner;
                _renderer = renderer;
                _target = target;
                _settings = settings;
                _ticket = ticket;
                _queue = queue;

                _targetCsvName = targetCsvName;
                _targetXpsName = targetXpsName;

                _targetDataExporter = targetDataExporter;
            }

            public IRenderProgress Progress
            {
                get { return _progress; }
                set { _progress = value; }
            }

            public void Wait()
            {
                _worker.Join();
            }

            public void Start()
            {
                _worker = new Thread(() =>
                {
                    try
                    {
                        var generator = new ReportGenerator();

                        switch (_target)
                        {
                            case RenderTarget.Csv:
                                // The exporter is told where to write before the data is exported,
                                // and success is reported once it returns.
                                _targetDataExporter.FileName = _targetCsvName;
                                generator.ExportData(_renderer, _targetDataExporter, _progress);
                                _progress.Finished(true);
                                break;
                            case RenderTarget.Control:
                                // When no handler is attached, the Control target renders nothing;
                                // the page is marshalled to the owner's dispatcher because the
                                // handler is UI code.
                                if (_controller.ProcessFirstPage != null)
                                {
                                    var dr = generator.RenderFirstPage(_renderer, _settings, _progress);

                                    _uiOwner.Dispatcher.BeginInvoke(DispatcherPriority.Normal, _controller.ProcessFirstPage, dr);
                                }
                                break;
                            case RenderTarget.Preview:
                            case RenderTarget.Printer:
                            case RenderTarget.Xps:
                                // WpfPrintDocument invokes this callback on the owner's
                                // dispatcher, so the windows and dialogs below are created on the
                                // UI thread.
                                generator.RenderReport(_renderer, new WpfPrintDocument(_renderer.PageSize, _settings.Margin, _uiOwner.Dispatcher, (FixedDocument doc) =>
                                    {
                                        // Canceled hands the callback a null document, so
                                        // cancellation and a missing result are both reported as
                                        // not finished.
                                        if (_progress.CancelFlag || doc == null)
                                        {
                                            _progress.Finished(false);
                                            return;
                                        }

                                        _progress.Finished(true);


                                        switch (_target)
                                        {
                                            case RenderTarget.Preview:
                                                new PreviewReportWindow()
                                                {
                                                    PrintTicket = _ticket,
                                                    PrintQueue = _queue,
                                                    Document = doc
                                                }.Show();
                                                break;
                                            case RenderTarget.Printer:
                                                PrintDialog printDialog = new PrintDialog();
                                                // Without a ticket from an earlier dialog, only the
                                                // orientation from the settings is applied.
                                                if (_ticket == null)
                                                    printDialog.PrintTicket.PageOrientation = _settings.Landscape ? PageOrientation.Landscape : PageOrientation.Portrait;
                                                else
                                                    printDialog.PrintTicket = _ticket;
                                                if (_queue != null)
                                                    printDialog.PrintQueue = _queue;
                                                try
                                                {
                                                    printDialog.PrintDocument(doc.DocumentPaginator, "Report");
                                                }
                                                catch (ArgumentNullException)
                                                {
                                                    // A missing paginator is rethrown; any other
                                                    // ArgumentNullException is treated as the printer
                                                    // refusing the document.
                                                    if (doc.DocumentPaginator == null)
                                                        throw;

                                                    // When the refusing queue is the XPS document
                                                    // writer, the user may export to a file instead; a
                                                    // null file name means the save dialog was
                                                    // cancelled.
                                                    if (printDialog.PrintQueue != null && String.Compare(printDialog.PrintQueue.Name, "Microsoft XPS Document Writer", StringComparison.OrdinalIgnoreCase) == 0)
                                                    {
                                                        if (MessageBox.Show(_uiOwner, String.Concat("The \"", printDialog.PrintQueue.Name, "\" printer cannot print this report\nDo you want to export the report to XPS?"), "Export to XPS",
                                                                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                                        {
                                                            var f = _controller.GetXpsFilename(_uiOwner);
                                                            if (f != null)
                                                                _controller.WriteDocumentToXps(_uiOwner, f, doc);
                                                        }

                                                    }
                                                    else
                                                        MessageBox.Show(_uiOwner, "There was an unexpected printing error", "Printing Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                }
                                                catch (Exception ex)
                                                {
                                                    // After logging, the inner-exception chain is walked
                                                    // and the first PrintSystemException's message is
                                                    // shown; otherwise a generic message appears.
                                                    ErrorLog.LogError(ex, "Printing");
                                                    var e = ex;
                                                    while (e != null)
                                                    {
                                                        if (e is System.Printing.PrintSystemException)
                                                        {
                                                            MessageBox.Show(_uiOwner, e.Message, "Printing Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                            return;
                                                        }
                                                        e = e.InnerException;
                                                    }

                                                    MessageBox.Show(_uiOwner, "There was an unexpected printing error", "Printing Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                }
                                                break;
                                            case RenderTarget.Xps:
                                                _controller.WriteDocumentToXps(_uiOwner, _targetXpsName, doc);
                                                break;
                                            default:
                                                // Only Preview, Printer and Xps reach this callback,
                                                // given the outer switch.
                                                throw new Exception("Unknown printing target");
                                        }
                                    }),
                                    _settings, _progress);
                                break;
                            default:
                                throw new NotSupportedException();
                        }

                    }
                    catch (Exception e)
                    {
                        // Errors go to the progress sink as a message; with no sink, the exception
                        // is rethrown on the worker thread.
                        if (_progress != null)
                            _progress.FinishedWithError(false, e.Message);
                        else
                            throw;
                    }
                });

                // The thread is STA because rendering builds WPF objects on it, such as the
                // DrawingVisual in WpfDrawingContext; as a background thread, it does not keep the
                // process alive.
                _worker.SetApartmentState(ApartmentState.STA);
                _worker.IsBackground = true;
                _worker.Start();
            }
        }

        /// <summary>
        /// The worker from the latest RenderReport call; each call replaces it.
        /// </summary>
        RenderingWorker _worker;

        /// <summary>
        /// Supplies the data-export implementations offered in GetCsvFilename.
        /// </summary>
        Container _container;

        PageSettings _settings = new PageSettings();

        /// <summary>
        /// Receives the first page's drawing for the Control target, on the owner window's
        /// dispatcher.
        /// </summary>
        public Action<Drawing> ProcessFirstPage;

        public PageSettings PageSetting
        {
            get { return _settings; }
            set { _settings = value; }
        }

        public PrintingUIController(Container container)
        {
            _container = container;
        }

        /// <summary>
        /// Round-trips the settings as text through PageSettings.ToString and PageSettings.Parse.
        /// </summary>
        public string CurrentPageSetup
        {
            get { return _settings.ToString(); }
            set { _settings = PageSettings.Parse(value); }
        }

        public bool ShowPageSetupDialog(Window uiOwner, IRendererSource report)
        {
            // The dialog gets its own controller seeded with the current settings, and _settings
            // is replaced only when the dialog returns true.
            PageSetup f = new PageSetup(new PrintingUIController(_container) { PageSetting = this.PageSetting });
            f.Owner = uiOwner;
            f.LoadFromSettings(_settings);
            f.ToRender = report;
            if (f.ShowDialog() == true)
            {
                _settings = f.SaveToSettings();
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Chooses the ticket, queue and renderer page size, then hands off to RenderReport; any
        /// exception here is logged and shown as a report error.
        /// </summary>
        public void Print(Window uiOwner, IRendererSource renderer, RenderTarget target)
        {
            try
            {
                // The dialog is created even when it is not shown, so that the default printer's
                // printable area can be read.
                PrintDialog printDialog = new PrintDialog();
                printDialog.PrintTicket.PageOrientation = _settings.Landscape ? PageOrientation.Landscape : PageOrientation.Portrait;
                PrintTicket ticket = null;
                PrintQueue queue = null;
                // The Printer target always shows the dialog, while Preview and Xps show it only
                // when ShowPrintDialogBeforePreview is set; Csv and Control never do.
                if ((_settings.ShowPrintDialogBeforePreview && (target == RenderTarget.Preview || target == RenderTarget.Printer || target == RenderTarget.Xps)) || target == RenderTarget.Printer)
                {
                    // Cancelling the dialog abandons the whole request.
                    if (printDialog.ShowDialog() != true)
                        return;
                    ticket = printDialog.PrintTicket;
                    queue = printDialog.PrintQueue;
                    // This fixed size stays in place when the printable area can't be read or is
                    // not above 330 in both directions.
                    renderer.PageSize = new Size(796.8, 1123.2);
                    try
                    {
                        if (printDialog.PrintableAreaWidth > 330 && printDialog.PrintableAreaHeight > 330)
                            renderer.PageSize = new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight);
                    }
                    catch { }
                }
                else if (target != RenderTarget.Csv)
                {
                    // Csv leaves the page size unchanged. Otherwise the size comes from the
                    // default printer's area, or from the settings' paper size with width and
                    // height swapped in landscape, so 800×1100 becomes 1100×800.
                    if (_settings.UseDefaultPrinter)
                    {
                        renderer.PageSize = new Size(796.8, 1123.2);
                        try
                        {
                            if (printDialog.PrintableAreaWidth > 330 && printDialog.PrintableAreaHeight > 330)
                                renderer.PageSize = new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight);
                        }
                        catch { }
                    }
                    else
                    {
                        if (_settings.Landscape)
                            renderer.PageSize = new Size(_settings.PaperSize.Height, _settings.PaperSize.Width);
                        else
                            renderer.PageSize = _settings.PaperSize;
                    }
                }

                RenderReport(uiOwner, renderer, target, ticket, queue);
            }
            catch (Exception e)
            {
                ErrorLog.LogError(e, "Printing");
                MessageBox.Show(uiOwner, "Can't create report: " + e.Message, "Report Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sorts exporters by ascending Priority and then by Name, ignoring case, so the one with
        /// priority 1 is listed before the one with priority 2.
        /// </summary>
        static Comparison<IReportDataExport> exporterOrder = (o1, o2) =>
        {
            if (o1.Priority > o2.Priority)
                return 1;
            else if (o1.Priority < o2.Priority)
                return -1;
            else
                return String.Compare(o1.Name, o2.Name, true);
        };

        /// <summary>
        /// Asks for the output file first, and returns without rendering when that dialog is
        /// cancelled.
        /// </summary>
        private void RenderReport(Window uiOwner, IRendererSource renderer, RenderTarget target, PrintTicket ticket, PrintQueue queue)
        {
            string targetXpsName = null;
            string targetCsvName = null;
            IReportDataExport targetDataExporter = null;
            if (target == RenderTarget.Xps)
            {
                targetXpsName = GetXpsFilename(uiOwner);
                if (targetXpsName == null)
                    return;
            }
            else if (target == RenderTarget.Csv)
            {
                targetCsvName = GetCsvFilename(uiOwner, out targetDataExporter);
                if (targetCsvName == null)
                    return;
            }

            _worker = new RenderingWorker(this, uiOwner, renderer, target, _settings, ticket, queue, targetCsvName, targetXpsName, targetDataExporter);
            // Every target but Control gets a modal progress window; the worker starts only when
            // the window raises ReadyToStart, and ShowDialog blocks until the window closes.
            if (target != RenderTarget.Control)
            {
                RenderReportWindow rrw = new RenderReportWindow();
                _worker.Progress = rrw;

                rrw.Owner = uiOwner;

                rrw.ReadyToStart += (s, e) => _worker.Start();
                rrw.ShowDialog();
            }
            else
            {
                // Control runs without a window or waiting, using a progress sink that has no UI.
                _worker.Progress = new DummyRenderProgress();
                _worker.Start();
            }
        }

        private string GetXpsFilename(Window uiOwner)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Title = "Export to XPS";
            saveFileDialog.Filter = "XPS Documents (*.XPS)|*.xps|All Files (*.*)|*.*";
            saveFileDialog.DefaultExt = "xps";

            if (saveFileDialog.ShowDialog(uiOwner) == true)
                return saveFileDialog.FileName;
            else
                return null;
        }

        /// <summary>
        /// Offers one save-dialog filter per exporter in sorted order and returns the exporter that
        /// matches the chosen filter.
        /// </summary>
        private string GetCsvFilename(Window uiOwner, out IReportDataExport exporter)
        {
            List<IReportDataExport> exporters = new List<IReportDataExport>(_container.ActivateAll<IReportDataExport>());
            exporters.Sort(exporterOrder);


            StringBuilder filter = new StringBuilder();
            foreach (var e in exporters)
                filter.Append(String.Format("{0} (*.{1})|*.{1}|", e.Name, e.Extention));

            // Drops the trailing separator.
            filter.Length -= 1;

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Title = "Export Report Data";
            saveFileDialog.Filter = filter.ToString();
            saveFileDialog.DefaultExt = "csv";

            if (saveFileDialog.ShowDialog(uiOwner) == true)
            {
                // FilterIndex is 1-based, so choosing the second filter gives index 2 and selects
                // exporters[1]; Math.Max maps 0 to the first exporter.
                exporter = exporters[Math.Max(0, saveFileDialog.FilterIndex - 1)];
                return saveFileDialog.FileName;
            }
            else
            {
                exporter = null;
                return null;
            }
        }

        /// <summary>
        /// Writes the whole document into a new XPS package and then offers to open it.
        /// </summary>
        private void WriteDocumentToXps(Window uiOwner, string filename, FixedDocument doc)
        {
            XpsDocument dc = new XpsDocument(filename, FileAccess.Write);
            try
            {
                XpsDocumentWriter xw = XpsDocument.CreateXpsDocumentWriter(dc);
                xw.Write(doc);
            }
            finally
            {
                // The package must be closed before the file is opened in a viewer, and also
                // when writing fails, so the file isn't left locked.
                dc.Close();
            }
            ShowXps(uiOwner, filename);
        }

        private void ShowXps(Window uiOwner, string filename)
        {
            if (MessageBox.Show(uiOwner, "Do you want to view the result XPS document?", "View Report",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
            {
                try
                {
                    // Opens the file with whatever application the shell has associated with it;
                    // any failure is shown to the user instead of being thrown.
                    Process.Start(filename);
                }
                catch
                {
                    MessageBox.Show(uiOwner, "Cannot run XPS viewer", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
