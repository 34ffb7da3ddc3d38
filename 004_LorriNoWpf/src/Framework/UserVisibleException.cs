using System;
using System.Reflection;
using System.Windows;
using CyvaRio.Utils;

namespace LorriNo.Wpf.Framework
{
    /// <summary>
    /// An error whose message is meant for the user, shown as it is when a command fails.
    /// </summary>
    public class UserVisibleException : Exception
    {
        /// <summary>
        /// Shows a user-visible error's message; any other error is logged and reported with a
        /// generic message.
        /// </summary>
        public static void ProcessException(Exception ex, object target)
        {
            while (ex is TargetInvocationException && ex.InnerException != null)
                ex = ex.InnerException;
            if (ex is UserVisibleException)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ErrorLog.LogError(ex, target == null ? null : target.GetType().FullName);
            MessageBox.Show("An unexpected error occurred, the details were written to the error log.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
