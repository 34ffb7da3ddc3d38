/*
 * Contract for getting a WPF Window through one read-only property.
 */
using System.Windows;

namespace MultiTimer.ActionInterfaces
{
    public interface IMainWindowFinder
    {
        Window MainWindow { get; }
    }
}
