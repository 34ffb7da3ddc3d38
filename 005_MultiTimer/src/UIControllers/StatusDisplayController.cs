/*
 * Implements ICanDisplayStatus by forwarding each call to a static delegate, so the host must
 * assign the matching delegate before any member is used. Calling a member whose delegate is still
 * null throws NullReferenceException.
 */
using System;
using System.Windows.Threading;

namespace MultiTimer.UIControllers
{
    public class StatusDisplayController : ICanDisplayStatus
    {
        /// <summary>
        /// These handlers are static and shared by every instance, so assigning one changes the
        /// behaviour of all controllers at once.
        /// </summary>
        public static GetDispatcherHandlerDelegate GetDispatcherHandler;
        public static DisplayMessageHandlerDelegate DisplayMessageHandler;
        public static ShowMessageBoxHandlerDelegate ShowMessageBoxHandler;
        public static HideMessageHandlerDelegate HideMessageHandler;

        public Dispatcher Dispatcher
        {
            get { return GetDispatcherHandler(); }
        }

        public void DisplayMessage(string message, string buttonText, EventHandler clickHandler, bool autoHide)
        {
            DisplayMessageHandler(message, buttonText, clickHandler, autoHide);
        }

        public System.Windows.MessageBoxResult ShowMessageBox(string message, string caption, System.Windows.MessageBoxButton buttons, System.Windows.MessageBoxImage icon)
        {
            return ShowMessageBoxHandler(message, caption, buttons, icon);
        }

        public void HideMessage()
        {
            HideMessageHandler();
        }

        public delegate Dispatcher GetDispatcherHandlerDelegate();
        public delegate void DisplayMessageHandlerDelegate(string message, string buttonText, EventHandler clickHandler, bool autoHide);
        public delegate System.Windows.MessageBoxResult ShowMessageBoxHandlerDelegate(string message, string caption, System.Windows.MessageBoxButton buttons, System.Windows.MessageBoxImage icon);
        public delegate void HideMessageHandlerDelegate();
    }
}
