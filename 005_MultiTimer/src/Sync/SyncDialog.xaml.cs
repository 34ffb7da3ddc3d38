/*
 * Window that runs the assigned Task delegate on a background thread once loaded, records any
 * exception, and closes itself through the dispatcher when the work ends. Task is read only when
 * the thread runs; if it is unset, the resulting exception is stored like any other. After the
 * window closes, the caller uses HandleErrors to rethrow the failure on its own thread.
 */
using System;
using System.Windows;
using System.Threading;
using System.Reflection;

namespace MultiTimer.Sync
{
    /// <summary>
    /// Interaction logic for SyncDialog.xaml
    /// </summary>
    public partial class SyncDialog : Window
    {
        public delegate void BkTask();

        public BkTask Task;

        private Thread _backgroundThread;
        private ManualResetEvent _finished;
        private Exception _error;

        public SyncDialog()
        {
            InitializeComponent();
            Loaded += new RoutedEventHandler(SyncDialog_Loaded);
        }

        void SyncDialog_Loaded(object sender, RoutedEventArgs e)
        {
            _finished = new ManualResetEvent(false);

            _backgroundThread = new Thread(
                () =>
                {
                    try
                    {
                        Task();
                    }
                    catch (TargetInvocationException ex)
                    {
                        // Unwraps reflection-invoked failures so that HandleErrors reports the
                        // inner exception rather than the wrapper.
                        _error = ex.InnerException;
                    }
                    catch (Exception ex)
                    {
                        _error = ex;
                    }

                    // Close must run on the UI thread, so it is queued; Finished waits on
                    // _finished, which is set just below, in case the queued call runs before Set.
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                        new Action<object>(
                            delegate(object o) { Finished(); }),
                      null);
                    
                    _finished.Set();
                }
                );

            _backgroundThread.Start();   
        }

        void Finished()
        {
            _finished.WaitOne();
            _finished.Close();
            Close();
        }

        /// <summary>
        /// A cancellation is rethrown as a fresh CanceledByUserException so callers can catch that
        /// type; any other error is wrapped, with the original kept as InnerException.
        /// </summary>
        public void HandleErrors()
        {
            if (_error != null)
            {
                if (_error is yaTimerSyncLib.CanceledByUserException)
                {
                    throw new yaTimerSyncLib.CanceledByUserException();
                }
                else
                {
                    throw new Exception(_error.Message, _error);
                }
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            WpfHelper.RemoveMinMax(this);
            base.OnSourceInitialized(e);
        }
    }
}
