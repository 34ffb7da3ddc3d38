/*
 * Builds the main window's application menu as WPF MenuItems whose click handlers open editors,
 * lists and dialogs made by injected factories, so each click creates a fresh window. Every
 * handler reads _owner when it runs, not when the menu is filled. The main window can therefore
 * call InitializeApplicationMenu first and assign _owner afterwards, but it must be set before any
 * item is clicked. The Synchronize submenu is built from the sync controller's items, and both
 * portable-drive actions share the location stored in ApplicationData.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using LorriNo.Core.ActionInterfaces;
using LorriNo.Wpf.CustomChrome;
using LorriNo.Wpf.UIInterfaces;
using MultiTimer.Sync;
using MultiTimer.UIControllers;

namespace MultiTimer
{
    /// <summary>
    /// Fills the main window's application menu: templates, clients, projects, task history,
    /// sync and the portable drive, plug-ins, options, about and exit.
    /// </summary>
    public class AppMenu
    {
        /// <summary>
        /// The main window; set by it after the menu is filled, read when an item is clicked.
        /// </summary>
        internal Window1 _owner;

        private readonly IFactory<IObjectEditor<TaskTemplate>> _templateEditorFactory;
        private readonly IFactory<IListEditor<ClientData>> _clientListFactory;
        private readonly IFactory<IListEditor<ProjectData>> _projectListFactory;
        private readonly IFactory<CompletedTasksWindow> _completedTasksFactory;
        private readonly IFactory<DeletedTasksWindow> _deletedTasksFactory;
        private readonly SyncSourceController _sync;
        private readonly IFactory<yaTimerPortable> _portableFactory;
        private readonly PluginController _plugins;
        private readonly IFactory<OptionsWindow> _optionsFactory;
        private readonly IFactory<About> _aboutFactory;

        protected AppMenu(
            IFactory<IObjectEditor<TaskTemplate>> templateEditorFactory,
            IFactory<IListEditor<ClientData>> clientListFactory,
            IFactory<IListEditor<ProjectData>> projectListFactory,
            IFactory<CompletedTasksWindow> completedTasksFactory,
            IFactory<DeletedTasksWindow> deletedTasksFactory,
            SyncSourceController sync,
            IFactory<yaTimerPortable> portableFactory,
            PluginController plugins,
            IFactory<OptionsWindow> optionsFactory,
            IFactory<About> aboutFactory)
        {
            _templateEditorFactory = templateEditorFactory;
            _clientListFactory = clientListFactory;
            _projectListFactory = projectListFactory;
            _completedTasksFactory = completedTasksFactory;
            _deletedTasksFactory = deletedTasksFactory;
            _sync = sync;
            _portableFactory = portableFactory;
            _plugins = plugins;
            _optionsFactory = optionsFactory;
            _aboutFactory = aboutFactory;
        }

        public void InitializeApplicationMenu(AdvancedMenu menu)
        {
            // The template, client and project editors open modally on the owner through their own
            // ShowDialog. The task history windows go through Show, which sets Owner first.
            Add(menu, "New Task Template...", () => _templateEditorFactory.Create().ShowDialog(_owner));
            Add(menu, "Clients...", () => _clientListFactory.Create().ShowDialog(_owner));
            Add(menu, "Projects...", () => _projectListFactory.Create().ShowDialog(_owner));
            Add(menu, "Completed Tasks...", () => Show(_completedTasksFactory.Create()));
            Add(menu, "Deleted Tasks...", () => Show(_deletedTasksFactory.Create()));
            menu.Items.Add(new Separator());

            MenuItem sync = new MenuItem { Header = "Synchronize" };
            // There is one entry per sync source known when the menu is filled; a source added
            // later appears only if the menu is filled again.
            foreach (SyncItem item in _sync.Items)
            {
                // Each handler syncs with its own item, then refreshes the main window so that
                // data brought in by the sync is shown.
                MenuItem syncItem = Add(sync, item.DisplayName, () => { _sync.SyncWith(_owner, item, true); _owner.RefreshEverything(); });
                // An icon is set only for a plug-in with a non-empty icon URI. That URI is parsed
                // as an absolute Uri and the image is sized to 16 by 16.
                if (!string.IsNullOrEmpty(item.Plugin.SmallIconUri))
                    syncItem.Icon = new Image { Width = 16, Height = 16, Source = new BitmapImage(new Uri(item.Plugin.SmallIconUri)) };
            }
            sync.Items.Add(new Separator());
            Add(sync, "Copy yaTimer to a Portable Drive...", () =>
            {
                string location = _portableFactory.Create().CopyToPortableDrive(_owner);
                // A null result leaves the stored portable location unchanged, so a later upgrade
                // still targets the drive recorded before.
                if (location != null)
                    ApplicationData.PortableLocation = location;
            });
            // Upgrades the drive last recorded by a copy; the location is read from
            // ApplicationData when the item is clicked.
            Add(sync, "Upgrade yaTimer on a Portable Drive...", () => _portableFactory.Create().UpgradePortableDrive(_owner, ApplicationData.PortableLocation));
            menu.Items.Add(sync);

            // Each configurable plug-in gets a top-level item, placed between the Synchronize
            // submenu and the separator before Options.
            foreach (var plugin in _plugins.GetConfigurablePlugins())
                Add(menu, plugin.DisplayName + "...", () => plugin.Configure(_owner));
            menu.Items.Add(new Separator());

            Add(menu, "Options...", () => Show(_optionsFactory.Create()));
            Add(menu, "About yaTimer...", () => Show(_aboutFactory.Create()));
            Add(menu, "Exit", () => _owner.CloseApplication());
        }

        /// <summary>
        /// Serves both the top menu and the Synchronize submenu, since both are ItemsControls. It
        /// returns the item so the caller can still add an icon.
        /// </summary>
        private static MenuItem Add(ItemsControl parent, string header, Action click)
        {
            MenuItem item = new MenuItem { Header = header };
            item.Click += (sender, e) => click();
            parent.Items.Add(item);
            return item;
        }

        private void Show(Window window)
        {
            // Setting Owner before ShowDialog keeps the dialog above the main window while it is
            // open.
            window.Owner = _owner;
            window.ShowDialog();
        }
    }
}
