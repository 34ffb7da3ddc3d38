/*
 * Contract for a UI surface that shows status text, optionally with a button and click handler,
 * shows message boxes, and exposes its Dispatcher for marshalling calls onto its thread.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace MultiTimer
{
    public interface ICanDisplayStatus
    {
        Dispatcher Dispatcher { get; }
        void DisplayMessage(string message, string buttonText, EventHandler clickHandler, bool autoHide);
        MessageBoxResult ShowMessageBox(string message, string caption, MessageBoxButton buttons, MessageBoxImage icon);
        void HideMessage();
    }
}
