/*
 * Runs a function on a thread-pool thread behind a modal message window and hands back its result
 * or failure. The window's Loaded handler starts the work, and the work closes the window through
 * its dispatcher when it ends. ShowDialog then returns on the calling thread, which reads the
 * captured result or error.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace LorriNo.Wpf.Controls
{
    public static class WorkingDialog
    {
        /// <summary>
        /// Shows a modal "please wait" window while work runs on a background thread, and returns
        /// its result; an exception thrown by the work is rethrown here.
        /// </summary>
        public static T ShowDialog<T>(string caption, string message, Func<T> work)
        {
            Window window = new Window
            {
                Title = caption,
                Content = new TextBlock { Text = message, Margin = new Thickness(20), TextWrapping = TextWrapping.Wrap },
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                MaxWidth = 400
            };
            T result = default(T);
            Exception error = null;
            // Starting on Loaded means the window is up before the work can finish and close it.
            window.Loaded += delegate
            {
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        result = work();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    // Closing must run on the window's thread, and it happens after success and
                    // failure alike.
                    window.Dispatcher.BeginInvoke(new Action(window.Close));
                });
            };
            window.ShowDialog();
            // The thrown exception is a plain Exception with the work's own exception as
            // InnerException, so a caller catching a specific type must look inside it.
            if (error != null)
                throw new Exception(error.Message, error);
            return result;
        }
    }
}
