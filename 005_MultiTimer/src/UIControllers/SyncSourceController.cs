/*
 * Builds the list of sync sources from the registered ISyncPlugin instances and from recently used
 * connections, then runs a synchronization between a fresh local yaTimerSystem and the chosen
 * plugin's partner inside a SyncDialog. Setup is lazy: Items, SyncWithSpacific and the dialog task
 * each call Initialize before using the factory or the recent list. A successful sync is stored
 * back into the recent list, so it appears among the items the next time the list is built.
 */
using System.Collections.Generic;
using yaTimerSyncLib;
using System.Windows;
using LorriNo.Core.IoC;
using MultiTimer.Sync;
using CyvaRio.Utils;
using yaTimerSyncLib.Sync;
using LorriNo.Core.ActionInterfaces;
using System;

namespace MultiTimer.UIControllers
{
    public class SyncSourceController
    {
        public SyncSourceController(Container container)
        {
            _container = container;
        }

        private List<SyncItem> _items = null;
        private IFactory<yaTimerSystem> _localSystemFactory;
        private RecentListManager _recentEnteries;
        private Container _container;

        /// <summary>
        /// The null check on _localSystemFactory makes this run only once per controller, so
        /// plugins added to the container later are not picked up.
        /// </summary>
        private void Initialize()
        {
            if (_localSystemFactory == null)
            {
                _localSystemFactory = _container.GetObject<IFactory<yaTimerSystem>>();
                _recentEnteries = _container.GetObject<RecentListManager>(new Dictionary<string, object>{{"listName","RecentSync"},{"maxItemCount",4 }});
                // Maps each plugin Id, as a string, to the plugin's runtime type, so recent
                // entries can be turned back into plugin instances below.
                Dictionary<string, Type> dic = new Dictionary<string, Type>();
                _items = new List<SyncItem>();
                foreach (ISyncPlugin plugin in _container.ActivateAll<ISyncPlugin>())
                {
                    _items.Add(new SyncItem { Type = SyncItemType.Normal, DisplayName = plugin.DisplayName, Plugin = plugin });
                    dic.Add(plugin.Id.ToString(), plugin.GetType());
                }
                // Only the normal entries are sorted, by display name and ignoring case, because
                // recent entries are appended afterwards in the order Load returns them.
                _items.Sort(delegate(SyncItem a, SyncItem b)
                {
                    return string.Compare(a.DisplayName, b.DisplayName, true);
                });
                foreach (RecentListManager.RecentListItem item in _recentEnteries.Load())
                {
                    try
                    {
                        // IdData holds "pluginId,configuration" and is split at the first comma,
                        // so "abc,x=1,y=2" gives type "abc" and configuration "x=1,y=2". With no
                        // comma, IndexOf returns -1, Substring throws, and the empty catch skips
                        // the entry.
                        int commaPosition = item.IdData.IndexOf(',');
                        string typeString = item.IdData.Substring(0, commaPosition);
                        string configurationString = item.IdData.Substring(commaPosition + 1);
                        Type lookupType;
                        if (!dic.TryGetValue(typeString, out lookupType))
                            continue;
                        // A new provider instance is used so each recent entry carries its own
                        // configuration and login details.
                        ISyncPlugin plugin = (ISyncPlugin)_container.GetProvider(lookupType);
                        plugin.ConfigurationString = configurationString;
                        plugin.LoginDetails = item.NonIdData;
                        _items.Add(new SyncItem { Type = SyncItemType.Recent, DisplayName = plugin.DisplayName, Plugin = plugin });
                    }
                    catch { }
                }
            }
        }

        public IList<SyncItem> Items
        {
            get
            {
                Initialize();
                return _items;
            }
        }

        public void SyncWithSpacific(Window uiOwner, ISyncPlugin plugin, bool suppressExceptionsAndShowMessages)
        {
            Initialize();
            SyncWith(uiOwner, new SyncItem { DisplayName = plugin.DisplayName, Plugin = plugin, Type = SyncItemType.Normal }, suppressExceptionsAndShowMessages);
        }

        /// <summary>
        /// The external system is opened before the dialog is shown. When
        /// suppressExceptionsAndShowMessages is true, a user cancel returns silently and other
        /// errors are logged and reported in a message box. When it is false, both exceptions are
        /// rethrown.
        /// </summary>
        public void SyncWith(Window uiOwner, SyncItem item, bool suppressExceptionsAndShowMessages)
        {
            SyncDialog dialog = new SyncDialog();
            dialog.Owner = uiOwner;
            ISynchronizationPartner externalSystem = null;
            try
            {
                externalSystem = item.Plugin.OpenSystem(dialog, uiOwner);
            }
            catch (CanceledByUserException)
            {
                if (!suppressExceptionsAndShowMessages)
                    throw;
                else
                    return;
            }
            catch (Exception ex)
            {
                if (suppressExceptionsAndShowMessages)
                {
                    ErrorLog.LogError(ex, "Sync");
                    MessageBox.Show(uiOwner, "Synchronization failed with message:\n" + ex.Message, "Synchronization Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                else
                    throw;
            }
            dialog.Task = delegate()
            {
                using (_container.GetObject<DomainTechnicalMode>().EnterTechnicalMode())
                {
                    Initialize();
                    SyncManager manager = new SyncManager();
                    // Each sync gets a new local system from the factory. When
                    // ApplicationData.IsExternal is set, it is named after the repository's
                    // database.
                    yaTimerSystem localSystem = _localSystemFactory.Create();
                    if (ApplicationData.IsExternal)
                        localSystem.Name = _container.GetObject<Repository>().DbName;
                    manager.Synchronize(localSystem, externalSystem, new UIConflictResolver(dialog, externalSystem));
                    // The entry is written in the same "Id,configuration" form that Initialize
                    // parses. It is only reached if Synchronize returns without throwing.
                    _recentEnteries.Add(item.Plugin.Id + "," + item.Plugin.ConfigurationString, item.Plugin.LoginDetails);
                    if (suppressExceptionsAndShowMessages)
                        MessageBox.Show("Synchronization Complete", "yaTimer Synchronization", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            };
            try
            {
                // Exceptions from showing the dialog or from HandleErrors get the same handling as
                // when opening the system, but a cancel here needs no return because nothing
                // follows.
                dialog.ShowDialog();
                dialog.HandleErrors();
            }
            catch (CanceledByUserException)
            {
                if (!suppressExceptionsAndShowMessages) throw;
            }
            catch (Exception ex)
            {
                if (suppressExceptionsAndShowMessages)
                {
                    ErrorLog.LogError(ex, "Sync");
                    MessageBox.Show(uiOwner, "Synchronization failed with message:\n" + ex.Message, "Synchronization Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                    throw;
            }
            finally
            {
                // The external system is closed whether the sync succeeded, was cancelled or
                // failed.
                if (externalSystem != null)
                    externalSystem.Close();
            }
        }
    }
}
