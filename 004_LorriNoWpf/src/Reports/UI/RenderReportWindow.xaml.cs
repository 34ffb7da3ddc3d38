/*
 * Shows progress for a report render whose work may run on any thread. Once the window has loaded
 * it raises ReadyToStart so the caller can start the work. The worker calls ReportProgress to
 * update the bar and learn whether to continue. It ends with Finished or FinishedWithError, which
 * set the dialog result and close the window on the UI thread.
 */
using System;
using System.Windows;
using SelvevexWpf;

namespace LorriNo.Wpf.Reports.UI
{
    public partial class RenderReportWindow : IRenderProgress
    {
        /// <summary>
        /// Only the Cancel button sets this, and ReportProgress returns its negation, so the
        /// renderer stops at its next report.
        /// </summary>
        public bool CancelFlag { get; private set; }

        public RenderReportWindow()
        {
            InitializeComponent();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            // Done here because the window's native handle exists only from this point.
            WpfHelper.RemoveClose(this);
            base.OnSourceInitialized(e);
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Raising the event through the dispatcher lets Loaded finish before handlers start
            // work.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action<bool>(p =>
                {
                    if (ReadyToStart != null) ReadyToStart(this, EventArgs.Empty);
                }), true);
        }

        public event EventHandler ReadyToStart;

        public bool ReportProgress(double percent)
        {
            // The percentage is clamped before queuing, so 130 becomes 100 and -5 becomes 0. The
            // call returns without waiting for the bar to update.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action<double>(p =>
                {
                    Progress.Value = p;
                }), Math.Min(100, Math.Max(0, percent)));

            return !CancelFlag;
        }

        public void Finished(bool dialogResult)
        {
            // On the UI thread the result is set directly; otherwise it is queued at Send
            // priority, ahead of pending Normal progress updates.
            if (CheckAccess()) {
                DialogResult = dialogResult;
                Close();
            }
            else
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send,
                    new Action<bool>(dr => {
                                         DialogResult = dr;
                                         Close();
                                     }), dialogResult);
        }

        public void FinishedWithError(bool dialogResult, string errorMessage)
        {
            // This is always queued, so the error box follows progress updates already queued.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action<bool>(dr => {
                                        MessageBox.Show(this, errorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                         DialogResult = dr;
                                         Close();
                                     }), dialogResult);
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            CancelFlag = true;
            // The renderer sees the flag and closes the window through Finished.
            DialogResult = null;
        }
    }
}
