using System;
using yaTimerSyncLib.Sync;
using System.Windows;

namespace yaTimerSyncLib
{
    /// <summary>
    /// A pluggable sync partner; OpenSystem creates the partner used for one sync.
    /// ConfigurationString and LoginDetails are persisted strings the plugin reads back.
    /// </summary>
    public interface ISyncPlugin
    {
        /// <summary>
        /// use a fixed new GUID for every object that implement ISyncPlugin
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// prepare the object for synchronization
        /// </summary>
        /// <param name="uiOwnerDuringSync"> a window reference, may be used for log in GUI</param>
        /// <param name="uiOwnerNow">a window reference, may be used for log in GUI</param>
        ISynchronizationPartner OpenSystem(Window uiOwnerDuringSync, Window uiOwnerNow);

        /// <summary>
        /// the name that will displayed to the user
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// the icon to display
        /// </summary>
        string SmallIconUri { get; }

        /// <summary>
        /// the plugin configuration
        /// </summary>
        string ConfigurationString { get; set; }

        /// <summary>
        /// the is used to store the login serialization (if any)
        /// </summary>
        string LoginDetails { get; set; }
    }
}
