/*
 * Find hands out a coordinator that closes the window showing a screen.
 */
using System.Windows;

namespace LorriNo.Wpf.Framework
{
    /// <summary>
    /// Finds what closes a screen: the window that shows it.
    /// </summary>
    public static class ScreenCoordinatorLocator
    {
        private class WindowCoordinator : IScreenCoordinator
        {
            public void Close(object screen)
            {
                // Accepts the window itself or any element inside one; anything else, including an
                // element in no window, is ignored.
                Window window = screen as Window ?? (screen is DependencyObject ? Window.GetWindow((DependencyObject)screen) : null);
                if (window != null)
                    window.Close();
            }
        }

        /// <summary>
        /// The screen is not used to choose; every call returns a new window coordinator.
        /// </summary>
        public static IScreenCoordinator Find(object screen)
        {
            return new WindowCoordinator();
        }
    }
}
