using System.Windows;

namespace yaTimerSyncLib.Plugin
{
    /// <summary>
    /// an interface to implement if the plugin can be configured
    /// </summary>
    public interface IConfigurePlugin
    {
        /// <summary>
        /// the name that will displayed to the user
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// sh the plugin to configure itself
        /// </summary>
        /// <param name="uiOwner">a window reference, may be used for log in GUI</param>
        void Configure(Window uiOwner);
    }
}
