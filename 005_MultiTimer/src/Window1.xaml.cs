/*
 * Runs the main task-timer window and connects the injected task controller, task notifications,
 * screen-saver detector, tray icon, global hotkeys and popup status bar to the task lists declared
 * in the XAML. The constructor stores the services, routes the static status-display handlers to
 * this window, builds the tray menu and subscribes to controller and settings events.
 * Window_Loaded then restores the saved layout, may start an update check, registers hotkeys and
 * starts plugins once the dispatcher is idle. Pausing and resuming all tasks share the
 * _pausedTasks field, which StopAll_Click fills, UnStopAll_Click consumes and every task start or
 * stop notification clears. Closing and minimizing both pass through DoCloseAndMinimizeAction,
 * which swaps the user's gesture for the action chosen in the options.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;
using MultiTimer.UIControllers;
using LorriNo.Core.ActionInterfaces;
using LorriNo.Core.IoC;
using LorriNo.Core.Utils;
using LorriNo.Wpf.Basic;
using LorriNo.Wpf.Controls;
using LorriNo.Wpf.CustomChrome;
using LorriNo.Wpf.GenericControllers;

namespace MultiTimer
{
    using System.Collections;
    using System.Linq;
    using System.Text;
    using System.Windows.Data;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;

    using Drawing = System.Drawing;

    using MultiTimer.ActionInterfaces;
    using MultiTimer.DragDropSupport;

    using LorriNo.Core.DataAccess;

    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    [ServiceProvider(ReusePolicy.SaveAndUseExisting)]
    public partial class Window1 : AdvancedWindow, IMainWindowFinder
    {
        #region Variables

        /// <summary>
        /// A concrete delegate type is needed because Dispatcher.BeginInvoke takes a Delegate, and
        /// a lambda cannot be passed as a bare Delegate; RunWhenTasksReady and Window_Loaded both
        /// rely on it.
        /// </summary>
        public delegate void VoidDelegate();

        /// <summary>
        /// Actions waiting until the grouped list has generated its item containers.
        /// ItemContainerGenerator_StatusChanged replaces this list before dispatching, so an action
        /// queued while others run lands in the fresh list rather than the one being iterated.
        /// </summary>
        private List<VoidDelegate> _runWhenTasksReady = new List<VoidDelegate>();

        /// <summary>
        /// Holds the registered global hotkeys; ApplicationData_HotkeyChange clears and rebuilds
        /// them all whenever the hotkey settings change.
        /// </summary>
        private readonly GlobalHotkeyManager _hotkeyMgr = new GlobalHotkeyManager();

        /// <summary>
        /// Window message ids checked by HwndHook; only the query-end-session message changes
        /// anything.
        /// </summary>
        private const int WM_QUERYENDSESSION = 17;
        private const int WM_ENDSESSION = 22;
        private const int SC_SCREENSAVE = 0xF140;
        /// <summary>
        /// Height the status popup animates to when DisplayMessage shows it; hiding animates the
        /// height back to 0.
        /// </summary>
        private const int PopupStatusSize = 25;

        /// <summary>
        /// Owns the task lists and performs every task operation; almost every command handler in
        /// this window only forwards to it.
        /// </summary>
        private TaskUIController _controller;

        /// <summary>
        /// Window state to return to when Restore un-minimizes; OnStateChanged refreshes it on
        /// every change to a non-minimized state.
        /// </summary>
        private WindowState _beforeMinimize;

        private System.Windows.Forms.NotifyIcon _notifyIcon;

        /// <summary>
        /// UpdateTrayIcon swaps between these two icons depending on whether at least one task is
        /// running.
        /// </summary>
        private Drawing.Icon _normalTrayIcon, _activeTrayIcon;
        /// <summary>
        /// Callback for the status popup button, set by DisplayMessage and cleared when the popup
        /// hides, so a click after hiding does nothing.
        /// </summary>
        private EventHandler _popupStatusCancelEvent = null;

        private DispatcherTimer _popupStatusHideTimer;
        /// <summary>
        /// Started by ShowBalloonTip; its ticks hide the tray icon again when the settings do not
        /// ask for it to stay.
        /// </summary>
        private DispatcherTimer _hideTrayIconTimer;

        /// <summary>
        /// Tasks returned by the last StopAll call; null means there is nothing to resume. Any task
        /// start or stop notification resets it to null, so a resume only restores a pause that no
        /// later task change has overtaken.
        /// </summary>
        private IList<TimerData> _pausedTasks;

        private ScreenSaverDetector _screenSaver;
        private TrialController _trialUI;
        /// <summary>
        /// True only while a pause was caused by the screen saver starting. ScreenSaverDeactivated
        /// resumes tasks only when it is set, and any explicit StopAll_Click or UnStopAll_Click
        /// clears it.
        /// </summary>
        private bool _screenSaverStop = false;

        /// <summary>
        /// When true, OnClosing skips the configured close action and the window really closes; the
        /// tray Exit item and CloseApplication set it.
        /// </summary>
        private bool _closeRequest;

        private PlaySoundController _playSound;

        private DragReorder _dragDropManager;

        private readonly IFactory<AppMenu> _appMenuFactory;

        private ITaskNotifications _taskNotifications;

        /// <summary>
        /// Passed to each comment popup model so the comment can be saved against its activation.
        /// </summary>
        private readonly Repository _repositoy;

        /// <summary>
        /// Last top-left position recorded while the window was in Normal state; OnStateChanged
        /// moves the window back there after a maximize or minimize.
        /// </summary>
        private Point _currentLocation;

        private PluginController _plugins;

        private ICanDisplayStatus _status;

        /// <summary>
        /// Set during the MoveWindow call in OnStateChanged, so the location changes it triggers
        /// are not recorded and the state handler is not re-entered.
        /// </summary>
        private bool _lockPosChange;

        #endregion

        #region Win32 Methods
        /// <summary>
        /// Win32 call used by OnStateChanged to place the window at _currentLocation with its
        /// current size.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        internal static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        #endregion

        #region ctor
        /// <summary>
        /// All collaborators arrive through injection; the private constructor and the
        /// ServiceProvider attribute leave creation to the container.
        /// </summary>
        private Window1(
            Repository repository,
            IFactory<AppMenu> appMenuFactory,
            TaskUIController controller,
            ITaskNotifications taskNotifications,
            ScreenSaverDetector screenSaver,
            TrialController trialUI,
            PlaySoundController playSound,
            SingleInstanceManager singleInstance,
            PluginController plugins,
            ICanDisplayStatus status)
        {
            // These handlers are static, so from here on every StatusDisplayController call
            // anywhere is routed to this window instance and its dispatcher.
            StatusDisplayController.GetDispatcherHandler = () => this.Dispatcher;
            StatusDisplayController.ShowMessageBoxHandler = this.ShowMessageBox;
            StatusDisplayController.DisplayMessageHandler = this.DisplayMessage;
            StatusDisplayController.HideMessageHandler = this.HideMessage;

            this.ZoomScaleChanged += this.Window_ZoomScaleChanged;
            this._repositoy = repository;
            this._trialUI = trialUI;
            this._playSound = playSound;
            this._appMenuFactory = appMenuFactory;
            this._plugins = plugins;

            // An auto-hiding status message stays up for 5 seconds before
            // popupStatusHideTimer_Tick slides it away.
            _popupStatusHideTimer = new DispatcherTimer();
            _popupStatusHideTimer.Interval = TimeSpan.FromSeconds(5);
            _popupStatusHideTimer.Tick += popupStatusHideTimer_Tick;

            // After a balloon tip the tray icon is rechecked every 10 seconds and hidden again
            // when the window is visible and not set to always show.
            _hideTrayIconTimer = new DispatcherTimer();
            _hideTrayIconTimer.Interval = TimeSpan.FromSeconds(10);
            _hideTrayIconTimer.Tick += hideTrayIconTimer_Tick;

            _controller = controller;
            _status = status;

            // The window is its own binding source, so the XAML can bind to properties such as
            // Timers, RunningTasks and OpenGroups.
            this.DataContext = this;

            // Must run before any of the named XAML elements (_startupMsg, _ungroupedList,
            // _taskListControl) are touched below.
            InitializeComponent();

            var dbName = repository.DbName;
            if (!string.IsNullOrEmpty(dbName))
            {
                // The database name is appended to the title only when the repository reports a
                // non-empty one.
                this.Title = "yaTimer - " + dbName;
            }

            singleInstance.Activate += SingleInstanceManager_Activate;

            // The getting-started message appears only when no active tasks exist and the user has
            // not turned it off.
            if (_controller.ActiveTasks.Count == 0 && !ApplicationData.DontShowStartupMessage)
            {
                _startupMsg.Visibility = Visibility.Visible;
            }

            // Item order matters: NotifyIcon_PopupMenu reads indexes 3 and 4 as the pause and
            // resume items, with separators at 2 and 5 (0 Open, 1 Show Active, 3 Pause All, 4
            // Un-Pause All, 6 Exit).
            var cm = new System.Windows.Forms.ContextMenu();
            cm.MenuItems.Add("Open yaTimer", IconMenuOpen_Click);
            cm.MenuItems.Add("Show Active Tasks", IconMenuShowActive_Click);
            cm.MenuItems.Add("-");
            cm.MenuItems.Add("Pause All", IconMenuPause_Click);
            cm.MenuItems.Add("Un-Pause All", IconMenuUnPause_Click);
            cm.MenuItems.Add("-");
            cm.MenuItems.Add("Exit yaTimer", IconMenuExit_Click);

            // Both tray icons are loaded from application resources at 16 by 16 pixels.
            _normalTrayIcon = new Drawing.Icon(
                Application.GetResourceStream(new Uri("Images/yaTimer.ico", UriKind.Relative)).Stream, new Drawing.Size(16, 16));
            _activeTrayIcon = new Drawing.Icon(
                Application.GetResourceStream(new Uri("Images/yaTimerGreen.ico", UriKind.Relative)).Stream, new Drawing.Size(16, 16));

            _notifyIcon = new System.Windows.Forms.NotifyIcon();
            _notifyIcon.Text = "yaTimer";
            _notifyIcon.Icon = _normalTrayIcon;
            // At startup the icon shows only when the always-show setting is on; later visibility
            // is managed by UpdateTrayIconVisibility, ShowBalloonTip and the hide timer.
            _notifyIcon.Visible = ApplicationData.AlwaysShowTrayIcon;
            _notifyIcon.MouseDoubleClick += NotifyIcon_MouseDoubleClick;
            _notifyIcon.MouseClick += NotifyIcon_MouseClick;
            _notifyIcon.BalloonTipClicked += NotifyIcon_BalloonTipClicked;
            _notifyIcon.ContextMenu = cm;
            cm.Popup += NotifyIcon_PopupMenu;

            _dragDropManager = new DragReorder();
            // Drag reordering is attached only to the flat list; drops are vetted by
            // dragDropManager_CanDrop and applied by dragDropManager_DragDropReorder.
            _dragDropManager.Attach(_ungroupedList);
            _dragDropManager.DragDropReorder += dragDropManager_DragDropReorder;
            _dragDropManager.CanDrop += dragDropManager_CanDrop;

            _taskNotifications = taskNotifications;
            _taskNotifications.CountdownEnded += TaskUIController_CountdownEnded;
            // Start and stop share one handler, since both only refresh the tray icon, the pause
            // record and the toolbar buttons.
            _taskNotifications.TaskStarted += TaskUIController_TaskRunningChanged;
            _taskNotifications.TaskStopped += TaskUIController_TaskRunningChanged;

            _screenSaver = screenSaver;
            _screenSaver.ScreenSaverActivated += ScreenSaverActivated;
            _screenSaver.ScreenSaverDeactivated += ScreenSaverDeactivated;
            // Called once by hand to sync the detector with the current setting before the change
            // event below is subscribed.
            ApplicationData_StartStopOnScreenSaverChanged(null, null);

            ApplicationData.TrayIconChange += ApplicationData_TrayIconChange;
            ApplicationData.StartStopOnScreenSaverChanged += ApplicationData_StartStopOnScreenSaverChanged;
            ApplicationData.HotkeyChange += ApplicationData_HotkeyChange;

            // Subscribed before RunWhenTasksReady so that an action queued now runs as soon as
            // container generation completes.
            _taskListControl.ItemContainerGenerator.StatusChanged += ItemContainerGenerator_StatusChanged;
            if (Timers.Count > 0)
            {
                // With existing tasks, keyboard focus goes to the first focusable element of the
                // first task once its container exists; applying its template first makes sure
                // that element is in the visual tree.
                RunWhenTasksReady(
                    () =>
                        {
                            var first = (FrameworkElement)_taskListControl.ItemContainerGenerator.ContainerFromIndex(0);
                            if (first != null)
                            {
                                first.ApplyTemplate();
                                FocusTreeHelper.SetFocusToFirstFocusableInVisualTree(first);
                            }
                        });
            }
        }
        #endregion

        /// <summary>
        /// Resizes the flat list's panel items to follow the zoom as 41 × zoom + 29, for example
        /// 70.0 at zoom 1.0 and 90.5 at zoom 1.5. The list template is applied first so the panel
        /// can be found.
        /// </summary>
        private void Window_ZoomScaleChanged(object sender, EventArgs e)
        {
            this._ungroupedList.ApplyTemplate();
            this.GetPanel(this._ungroupedList).ChildSize = 41.0 * this.ZoomScale + 29.0;
        }

        /// <summary>
        /// Depth-first search of the visual tree for the first VirtualizingAnimatedStackPanel,
        /// returning null when there is none. Each child's template is applied before it is checked
        /// or searched, so panels that live inside not-yet-built templates are found too.
        /// </summary>
        private VirtualizingAnimatedStackPanel GetPanel(DependencyObject parent)
        {
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i) as FrameworkElement;
                child.ApplyTemplate();

                var panel = child as VirtualizingAnimatedStackPanel;
                if (panel != null)
                {
                    return panel;
                }

                panel = this.GetPanel(child);
                if (panel != null)
                {
                    return panel;
                }
            }

            return null;
        }

        /// <summary>
        /// Rebuilds every global hotkey from the settings: all registrations are cleared first,
        /// then each enabled hotkey is bound to the same handler as its tray menu item. It runs on
        /// every settings change and once from Window_Loaded.
        /// </summary>
        private void ApplicationData_HotkeyChange(object sender, EventArgs e)
        {
            ApplicationData.HotkeysData open, show, pause, unpause;
            ApplicationData.GetHotkeys(out open, out show, out pause, out unpause);
            this._hotkeyMgr.ClearHotkeys();
            this.ProcessHotkey(open, this.IconMenuOpen_Click);
            this.ProcessHotkey(show, this.IconMenuShowActive_Click);
            this.ProcessHotkey(pause, this.IconMenuPause_Click);
            this.ProcessHotkey(unpause, this.IconMenuUnPause_Click);
        }

        /// <summary>
        /// Disabled hotkeys are skipped; because the caller clears everything first, turning one
        /// off removes its registration.
        /// </summary>
        private void ProcessHotkey(ApplicationData.HotkeysData hk, EventHandler handler)
        {
            if (hk.Enabled)
            {
                this._hotkeyMgr.RegisterHotkey(this, hk.Key, hk.Modifiers, handler);
            }
        }

        /// <summary>
        /// Runs each time the tray menu opens, so labels and enabled states reflect that moment.
        /// For example, with 2 running tasks the pause item reads "Pause All (2 active tasks)";
        /// with no pause record the resume item is disabled and reads "Restart Paused Tasks (no
        /// tasks to restart)".
        /// </summary>
        private void NotifyIcon_PopupMenu(object sender, EventArgs e)
        {
            var menu = (System.Windows.Forms.ContextMenu)sender;

            var menuItemPauseAll = menu.MenuItems[3];
            var menuItemUnPauseAll = menu.MenuItems[4];

            menuItemPauseAll.Enabled = this._controller.RunningTasks.Count > 0;
            menuItemPauseAll.Text = string.Format(
                menuItemPauseAll.Enabled ? "Pause All ({0} active tasks)" : "Pause All (no active tasks)",
                this._controller.RunningTasks.Count);

            menuItemUnPauseAll.Enabled = _pausedTasks != null && _pausedTasks.Count > 0;
            menuItemUnPauseAll.Text = string.Format(
                menuItemUnPauseAll.Enabled ? "Restart Paused Tasks ({0} tasks to restart)" : "Restart Paused Tasks (no tasks to restart)",
                _pausedTasks != null ? _pausedTasks.Count : 0);
        }

        /// <summary>
        /// Clicking any balloon tip brings the window back.
        /// </summary>
        private void NotifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            this.Restore();
        }

        public TrialController TrialUI
        {
            get
            {
                return _trialUI;
            }
        }

        public PlaySoundController PlaySound
        {
            get
            {
                return _playSound;
            }
        }

        #region Screen Saver

        /// <summary>
        /// Tasks come back after the screen saver only when both stop and start settings are on,
        /// the pause was caused by the screen saver, and the controller currently allows start-all.
        /// UnStopAll_Click clears _screenSaverStop again.
        /// </summary>
        private void ScreenSaverDeactivated(object sender, EventArgs e)
        {
            if (ApplicationData.StopOnScreenSaver && ApplicationData.StartOnScreenSaver)
            {
                if (_screenSaverStop)
                {
                    if (_controller.CanStartStopAll)
                    {
                        UnStopAll_Click(this, new RoutedEventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// The flag is set after StopAll_Click because that method clears it; reversing the two
        /// lines would leave it always false and the screen-saver resume would never happen.
        /// </summary>
        private void ScreenSaverActivated(object sender, EventArgs e)
        {
            if (ApplicationData.StopOnScreenSaver)
            {
                if (_controller.CanStartStopAll)
                {
                    StopAll_Click(this, new RoutedEventArgs());
                    _screenSaverStop = true;
                }
            }
        }

        /// <summary>
        /// The detector only notifies while stop-on-screen-saver is on, so the start setting has no
        /// effect by itself.
        /// </summary>
        private void ApplicationData_StartStopOnScreenSaverChanged(object sender, EventArgs e)
        {
            _screenSaver.IsNotificationEnabled = ApplicationData.StopOnScreenSaver;
        }


        /// <summary>
        /// OnSourceInitialized is the first point at which the window handle exists, so the message
        /// hook can only be attached here.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source.AddHook(new HwndSourceHook(HwndHook));
        }

        /// <summary>
        /// On the query-end-session message all tasks are paused so running timings stop before the
        /// session ends, and 1 is returned as handled, which tells Windows the application allows
        /// the session to end. The end-session message and every other message pass through with 0
        /// and unhandled.
        /// </summary>
        private IntPtr HwndHook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handeled)
        {
            var result = IntPtr.Zero;
            switch (message)
            {
                case WM_QUERYENDSESSION:
                    StopAll_Click(null, null);
                    handeled = true;
                    result = new IntPtr(1);
                    break;
                case WM_ENDSESSION:
                    break;
            }

            return result;
        }

        #endregion


        #region Icon handlers

        /// <summary>
        /// Settings change events re-evaluate whether the tray icon should show.
        /// </summary>
        private void ApplicationData_TrayIconChange(object sender, EventArgs e)
        {
            UpdateTrayIconVisibility();
        }

        /// <summary>
        /// Hides the icon only when the window is visible and the always-show setting is off. The
        /// timer keeps ticking every 10 seconds after this, and each tick repeats the same check.
        /// </summary>
        private void hideTrayIconTimer_Tick(object sender, EventArgs e)
        {
            if (!ApplicationData.AlwaysShowTrayIcon && IsVisible)
            {
                _notifyIcon.Visible = false;
            }
        }

        /// <summary>
        /// The icon shows whenever the window is hidden, since the tray is then the only way back,
        /// or whenever the always-show setting is on.
        /// </summary>
        public void UpdateTrayIconVisibility()
        {
            _notifyIcon.Visible = !IsVisible || ApplicationData.AlwaysShowTrayIcon;
        }

        /// <summary>
        /// Any start or stop drops the pause record and switches the toolbar back to the stop-all
        /// button, which is enabled only while something runs.
        /// </summary>
        private void TaskUIController_TaskRunningChanged(TimerData obj)
        {
            UpdateTrayIcon();

            _pausedTasks = null;
            _unStopAll.Visibility = Visibility.Collapsed;
            _stopAll.Visibility = Visibility.Visible;

            _stopAll.IsEnabled = _controller.RunningTasks.Count > 0;
        }

        /// <summary>
        /// Forces the icon visible so the balloon has somewhere to appear, and restarts the hide
        /// timer; Stop then Start resets its full 10-second interval. The balloon itself is asked
        /// to stay 10000 ms.
        /// </summary>
        private void ShowBalloonTip(string title, string text)
        {
            _notifyIcon.Visible = true;
            _hideTrayIconTimer.Stop();
            _hideTrayIconTimer.Start();

            _notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            _notifyIcon.BalloonTipTitle = "yaTimer: " + title;
            _notifyIcon.BalloonTipText = text;
            _notifyIcon.ShowBalloonTip(10000);
        }

        /// <summary>
        /// A balloon appears only when the icon is already visible or the settings force countdown
        /// balloons; unnamed countdowns show "(un-named countdown)". A sound plays only for a
        /// non-blank file name, and any playback exception is swallowed so a bad file does not
        /// break the notification.
        /// </summary>
        private void TaskUIController_CountdownEnded(TimerData task)
        {
            UpdateTrayIcon();

            if (_notifyIcon.Visible || ApplicationData.AlwaysPopUpCountdownBalloon)
            {
                ShowBalloonTip(
                    "Countdown Complete", 
                    string.IsNullOrEmpty(task.TaskName) ? "(un-named countdown)" : task.TaskName);
            }

            if (task.SoundFile != null && task.SoundFile.Trim().Length > 0)
            {
                try
                {
                    _playSound.Play(task.SoundFile);
                }
                catch
                {
                }
            }

        }

        /// <summary>
        /// The tooltip pluralizes: 1 running task gives "One Active Task", 3 give "3 Active Tasks";
        /// with none the normal icon and plain title return.
        /// </summary>
        private void UpdateTrayIcon()
        {
            if (_controller.RunningTasks.Count > 0)
            {
                _notifyIcon.Icon = _activeTrayIcon;
                _notifyIcon.Text = string.Format(
                    _controller.RunningTasks.Count == 1 ? 
                        "yaTimer, One Active Task" : "yaTimer, {0} Active Tasks", 
                    _controller.RunningTasks.Count);
            }
            else
            {
                _notifyIcon.Icon = _normalTrayIcon;
                _notifyIcon.Text = "yaTimer";
            }
        }
        #endregion

        #region Drag & Drop handlers

        /// <summary>
        /// Drops that would leave the item where it is are ignored: same index, After the item
        /// directly above (dragged 5, insert 4) or Before the item directly below (dragged 5,
        /// insert 6). The indexes are then resolved to tasks through their containers, and
        /// cross-group moves are refused.
        /// </summary>
        private void dragDropManager_DragDropReorder(object sender, ReorderEventArgs e)
        {
            if (e.InsertationIndex == e.DraggedIndex
                || (e.Position == DropPosition.After && e.InsertationIndex == e.DraggedIndex - 1)
                || (e.Position == DropPosition.Before && e.InsertationIndex == e.DraggedIndex + 1))
            {
                return;
            }

            var dragged = (TimerData)e.Control.ItemContainerGenerator.ItemFromContainer(
                e.Control.ItemContainerGenerator.ContainerFromIndex(e.DraggedIndex));
            var insert = (TimerData)e.Control.ItemContainerGenerator.ItemFromContainer(
                e.Control.ItemContainerGenerator.ContainerFromIndex(e.InsertationIndex));

            if (!this.AreInSameGroup(dragged, insert))
            {
                return;
            }

            if (e.Position == DropPosition.Before)
            {
                _controller.MoveBefore(dragged, insert);
            }
            else
            {
                _controller.MoveAfter(dragged, insert);
            }
        }

        /// <summary>
        /// Only clears CanDrop for cross-group targets; otherwise the value set by the drag manager
        /// stands.
        /// </summary>
        private void dragDropManager_CanDrop(object sender, CanDropEventArgs e)
        {
            var dragged = (TimerData)e.Control.ItemContainerGenerator.ItemFromContainer(
                e.Control.ItemContainerGenerator.ContainerFromIndex(e.DraggedIndex));
            var insert = (TimerData)e.Control.ItemContainerGenerator.ItemFromContainer(
                e.Control.ItemContainerGenerator.ContainerFromIndex(e.InsertationIndex));
            if (!this.AreInSameGroup(dragged, insert))
            {
                e.CanDrop = false;
            }
        }
        #endregion

        #region NotifyIcon Menu

        /// <summary>
        /// Pauses from the tray and reports the result. With running tasks, StopAll_Click fills
        /// _pausedTasks, and the balloon then reads "1 Task Paused" for one task or "3 Tasks
        /// Paused" for three.
        /// </summary>
        private void IconMenuPause_Click(object sender, EventArgs e)
        {
            if (_controller.RunningTasks.Count == 0)
            {
                this.ShowBalloonTip("Pause", "No tasks to pause");
            }
            else
            {
                this.StopAll_Click(null, null);
                this.ShowBalloonTip(
                    "Paused", 
                    _pausedTasks.Count == 0 ?
                        "No running tasks to pause" : _pausedTasks.Count == 1 ? 
                            "1 Task Paused" : string.Format("{0} Tasks Paused", _pausedTasks.Count));
            }
        }

        /// <summary>
        /// The count is captured before UnStopAll_Click, so the balloon reports what was paused
        /// whatever the resume does to _pausedTasks. For example, 0 gives "No paused tasks to
        /// resume" and 2 give "2 Tasks Resumed".
        /// </summary>
        private void IconMenuUnPause_Click(object sender, EventArgs e)
        {
            int count = _pausedTasks == null ? 0 : _pausedTasks.Count;
            if (count > 0)
            {
                this.UnStopAll_Click(null, null);
            }

            this.ShowBalloonTip(
                "Resumed",
                count == 1 ? "1 Task Resumed" :
                    count == 0 ? "No paused tasks to resume" : string.Format("{0} Tasks Resumed", count));
        }

        private void IconMenuOpen_Click(object sender, EventArgs e)
        {
            Restore();
        }

        private void IconMenuShowActive_Click(object sender, EventArgs e)
        {
            this.ShowRunningTasksOnNotifyIcon(true);
        }

        /// <summary>
        /// After confirmation the window is restored and _closeRequest set, so OnClosing performs a
        /// real close instead of the configured tray or minimize action.
        /// </summary>
        private void IconMenuExit_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(
                    "Are you sure you want to exit yaTimer", 
                    "Exit yaTimer", 
                    MessageBoxButton.YesNo, 
                    MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                Restore();
                _closeRequest = true;
                this.Close();
            }
        }
        #endregion
        #region Mouse Event Handlers

        private void NotifyIcon_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            Restore();
        }

        /// <summary>
        /// Only the left button shows the running-task balloon, after a half-second delay; the
        /// right button is left to the context menu.
        /// </summary>
        private void NotifyIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                DelayDispatch.DelayRun(
                    TimeSpan.FromSeconds(0.5), 
                    () => ShowRunningTasksOnNotifyIcon(true));
            }
        }
        #endregion

        /// <summary>
        /// Lists running tasks in a balloon, one per line, prefixing unnamed ones with "[Unnamed
        /// Task]". Text longer than 253 characters is cut to 250 plus "...", for example 300
        /// characters become 253. With no running tasks a balloon appears only on user request, and
        /// its text is a single space because NotifyIcon.ShowBalloonTip rejects empty text.
        /// </summary>
        public void ShowRunningTasksOnNotifyIcon(bool requestFromUser)
        {
            var rt = _controller.RunningTasks;
            if (rt.Count == 0)
            {
                if (requestFromUser)
                {
                    this.ShowBalloonTip("No Active Tasks", " ");
                }
            }
            else if (rt.Count > 0)
            {
                var sb = new StringBuilder();
                foreach (var item in rt)
                {
                    if (item.TaskName == null || item.TaskName.Trim().Length == 0)
                    {
                        sb.AppendLine("[Unnamed Task]" + item);
                    }
                    else
                    {
                        sb.AppendLine(item.ToString());
                    }
                }

                if (sb.Length > 253)
                {
                    sb.Length = 250;
                    sb.Append("...");
                }


                this.ShowBalloonTip(string.Format("{0} Active Tasks:", rt.Count), sb.ToString());                
            }
        }

        /// <summary>
        /// The activation request is marshalled onto the window's dispatcher, forwarding the
        /// original sender and arguments to ActivateFromOtherInstance.
        /// </summary>
        private void SingleInstanceManager_Activate(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new EventHandler(ActivateFromOtherInstance), sender, new object[] { e });
        }

        private void ActivateFromOtherInstance(object sender, EventArgs e)
        {
            Restore();
            Activate(); // Bring myself to foreground
        }

        /// <summary>
        /// Restores the saved window configuration; any parse or apply failure is silently ignored
        /// and falls back to the defaults below.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            bool applied = false;
            string loadedWinPosData = ApplicationData.MainWindowPosition;
            if (!string.IsNullOrEmpty(loadedWinPosData))
            {
                try
                {
                    MainWindowConfiguration prevSettings = MainWindowConfiguration.Parse(loadedWinPosData);
                    prevSettings.Apply(this);
                    applied = true;

                }
                catch
                {

                }
            }

            if (!applied)
            {
                // Without saved settings the flat, ungrouped list is shown.
                SetGrouping(null);
            }

            // When no check has ever been made, LastUpdateCheck is null and the default date
            // applies. An update check then runs, unless the options turned automatic checks off.
            if (ApplicationData.AutoUpdateEnabled && ApplicationData.LastUpdateCheck.GetValueOrDefault().AddDays(ApplicationData.UpdateFreq) <= DateTime.Now)
            {
                UpdatesController update = new UpdatesController(this._status);
                update.CheckForUpdates(false);
            }

            // Registers the saved global hotkeys for the first time.
            this.ApplicationData_HotkeyChange(null, null);

            // Plugins start only at ApplicationIdle priority, after the window's pending loading
            // and layout work has been processed.
            this.Dispatcher.BeginInvoke(
                DispatcherPriority.ApplicationIdle,
                new VoidDelegate(() => this._plugins.InitializePlugins()));
        }

        /// <summary>
        /// The controller's active task list, which the XAML binds to and the constructor checks
        /// for emptiness.
        /// </summary>
        public IList<TimerData> Timers
        {
            get { return _controller.ActiveTasks; } 
        }

        public TaskUIController TaskUI
        {
            get
            {
                return this._controller;
            }
        }

        public IList<TimerData> RunningTasks
        {
            get { return _controller.RunningTasks; }  
        }
        #region Commands

        #region Create, Start Stop Commands

        /// <summary>
        /// Any task creation also dismisses the getting-started message.
        /// </summary>
        private void Create_Click(object sender, RoutedEventArgs e)
        {
            _startupMsg.Visibility = Visibility.Collapsed;
            _controller.CreateTask(this);
        }

        private void CreateRunning_Click(object sender, RoutedEventArgs e)
        {
            _startupMsg.Visibility = Visibility.Collapsed;
            _controller.CreateRunningTask(this);
        }

        /// <summary>
        /// Rebuilds the template menu on every click. Each item carries its template as
        /// DataContext, which TaskTemplateMenuItem_Click reads back. When no templates exist, a
        /// single explanatory item with no click handler is shown.
        /// </summary>
        private void CreateFromTemplate_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            menu.PlacementTarget = (UIElement) sender;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            var icon = ((Image) Resources["CreateTaskFromTemplateIcon"]).Source;
            bool notemplates = true;
            foreach (var tt in this._controller.GetAllTaskTemplates())
            {
                notemplates = false;
                var item = new MenuItem();
                item.DataContext = tt;
                item.Icon = new Image {Source = icon};
                item.Header = tt.TaskName;
                item.Click += TaskTemplateMenuItem_Click;
                menu.Items.Add(item);
            }

            if (notemplates)
            {
                var item = new MenuItem();
                item.Header = "There are no task templates in the system\nYou can create new template from the main menu";
                menu.Items.Add(item);
            }

            menu.IsOpen = true;            
        }

        private void TaskTemplateMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this._startupMsg.Visibility = Visibility.Collapsed;
            var task = (TaskTemplate) ((FrameworkElement) sender).DataContext;
            _controller.CreateTask(this, task);
        }

        /// <summary>
        /// Clears the screen-saver flag so a manual pause is never undone by the screen saver
        /// ending. The toolbar swaps to the resume button only when at least one task was actually
        /// paused.
        /// </summary>
        private void StopAll_Click(object sender, RoutedEventArgs e)
        {
            _screenSaverStop = false;
            _pausedTasks = _controller.StopAll();
            if (_pausedTasks.Count > 0)
            {
                _stopAll.Visibility = Visibility.Collapsed;
                _unStopAll.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Does nothing without a pause record. The toolbar buttons are not touched here;
        /// TaskUIController_TaskRunningChanged is what restores the stop-all button.
        /// </summary>
        private void UnStopAll_Click(object sender, RoutedEventArgs e)
        {
            _screenSaverStop = false;
            if (_pausedTasks == null)
            {
                return;
            }

            _controller.StartMultipleTasks(_pausedTasks);
        }

        private void Reports_Click(object sender, RoutedEventArgs e)
        {
            _controller.SelectReport(this);
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            WebPageConnector.Open("http://go.vendor.example?4DD6433A");
        }

        /// <summary>
        /// "No grouping" is checked when there is no current grouping; each other item carries its
        /// descriptor in Tag, and GroupingMenuItemClick reads that Tag, which is null for the "No
        /// grouping" item.
        /// </summary>
        private void Group_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            menu.PlacementTarget = (UIElement) sender;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;


            var noGroupingItem = new MenuItem
                {
                    Header = "No grouping", 
                    IsChecked = _controller.CurrentGrouping == null
                };
            noGroupingItem.Click += this.GroupingMenuItemClick;
            menu.Items.Add(noGroupingItem);
            foreach (var group in _controller.GroupingOptions)
            {
                var groupItem = new MenuItem
                    {
                        Header = group.Name,
                        IsChecked = _controller.CurrentGrouping == group,
                        Tag = group
                    };
                groupItem.Click += this.GroupingMenuItemClick;
                menu.Items.Add(groupItem);
            }

            menu.IsOpen = true;
        }

        /// <summary>
        /// Flips between daily and all-time display and announces the new mode in an auto-hiding
        /// status message.
        /// </summary>
        private void Today_Click(object sender, RoutedEventArgs e)
        {
            _controller.TaskDisplayMode = _controller.TaskDisplayMode == TaskUIController.DisplayMode.Daily
                ? TaskUIController.DisplayMode.AllTime
                : TaskUIController.DisplayMode.Daily;

            this._status.DisplayMessage(
                "Today mode " + (_controller.TaskDisplayMode == TaskUIController.DisplayMode.Daily ? "Activated" : "Deactivated"),
                null,
                null,
                true);
            
        }

        private void GroupingMenuItemClick(object sender, RoutedEventArgs e)
        {
            this.SetGrouping(((FrameworkElement)sender).Tag as TaskUIController.TaskGroupDescription);
        }

        /// <summary>
        /// Shows exactly one of the two lists: the flat list bound to ActiveTasks, or the grouped
        /// list bound to the controller's groups, clearing the hidden list's ItemsSource. It
        /// returns early only when exactly one list is visible and the grouping is unchanged; at
        /// startup and in RefreshEverything both lists are collapsed, so the rebinding always
        /// happens there.
        /// </summary>
        private void SetGrouping(TaskUIController.TaskGroupDescription group)
        {
            if (_ungroupedList.Visibility != _groupedList.Visibility && _controller.CurrentGrouping == group)
            {
                return;
            }

            if (group == null)
            {
                // GetGroups is called with null before the flat list is shown; its result is
                // discarded.
                _controller.GetGroups(null);
                _ungroupedList.Visibility = Visibility.Visible;
                _groupedList.Visibility = Visibility.Collapsed;
                _ungroupedList.ItemsSource = _controller.ActiveTasks;
                _taskListControl.ItemsSource = null;
            }
            else
            {
                _ungroupedList.Visibility = Visibility.Collapsed;
                _groupedList.Visibility = Visibility.Visible;
                _taskListControl.ItemsSource = _controller.GetGroups(group);
                _ungroupedList.ItemsSource = null;
            }

            this.ClearAnimations();
        }

        #endregion Create, Start Stop Commands

        #region Timer Actions

        /// <summary>
        /// Starts the clicked task and, when configured, shows an 8-second comment popup for the
        /// activation that just began.
        /// </summary>
        private void StartTimer_Click(object sender, RoutedEventArgs e)
        {
            var task = (TimerData)((Control)sender).DataContext;
            _controller.StartTask(task);

            if (ApplicationData.AskForCommentsOnStart)
            {
                LightWeightPopup.ShowPopup(
                    ((Control) sender),
                    new TaskAskForCommentModel(_repositoy, task.CurrentActivation, this._status),
                    (DataTemplate) Resources["AskForComment"],
                    TimeSpan.FromSeconds(8));
            }
        }

        /// <summary>
        /// With exactly one running task and ask-on-stop enabled, a comment popup for that task's
        /// current activation opens on its own switch button before the switch. The button is found
        /// by name inside the first visual child of the running task's container.
        /// </summary>
        private void SwitchTimer_Click(object sender, RoutedEventArgs e)
        {
            if (ApplicationData.AskForCommentOnStop && _controller.RunningTasks.Count == 1)
            {
                var runningContainer = _taskListControl.ItemContainerGenerator.ContainerFromItem(_controller.RunningTasks[0]);
                if (runningContainer != null)
                {
                    var switchButton = ((FrameworkElement)VisualTreeHelper.GetChild(runningContainer, 0)).FindName("_switchTimerButton");
                    LightWeightPopup.ShowPopup(
                        ((Control) switchButton),
                        new TaskAskForCommentModel(_repositoy, _controller.RunningTasks[0].CurrentActivation, this._status),
                        (DataTemplate) Resources["AskForComment"],
                        TimeSpan.FromSeconds(8));
                }
            }

            // After switching, the clicked task's new activation may get its own start comment
            // popup.
            var task = (TimerData)((Control)sender).DataContext;
            _controller.SwitchToTask((TimerData)((Control)sender).DataContext);

            if (ApplicationData.AskForCommentsOnStart)
            {
                LightWeightPopup.ShowPopup(
                    ((Control) sender),
                    new TaskAskForCommentModel(_repositoy, task.CurrentActivation, this._status),
                    (DataTemplate) Resources["AskForComment"],
                    TimeSpan.FromSeconds(8));
            }
        }

        /// <summary>
        /// The activation is captured before StopTask so the popup edits the timing that was
        /// running; the popup is skipped when the task had no current activation.
        /// </summary>
        private void StopTimer_Click(object sender, RoutedEventArgs e)
        {
            var task = (TimerData)((Control)sender).DataContext;
            var timing = task.CurrentActivation;
            _controller.StopTask((TimerData)((Control)sender).DataContext);
            if (timing != null && ApplicationData.AskForCommentOnStop)
            {
                LightWeightPopup.ShowPopup(
                    ((Control) sender),
                    new TaskAskForCommentModel(_repositoy, timing, this._status),
                    (DataTemplate) Resources["AskForComment"],
                    TimeSpan.FromSeconds(8));
            }
        }

        private void ResetTimer_Click(object sender, RoutedEventArgs e)
        {
            _controller.ResetTask((TimerData)((Control)sender).DataContext);
        }

        private void CompleteTask_Click(object sender, RoutedEventArgs e)
        {
            _controller.CompleteTask((TimerData)((Control)sender).DataContext);
        }

        private void DeleteTask_Click(object sender, RoutedEventArgs e)
        {
            _controller.DeleteTask((TimerData)((Control)sender).DataContext);
        }

        private void ChangeCategory_Click(object sender, RoutedEventArgs e)
        {
            _controller.EditTask(this, (TimerData)((Control)sender).DataContext);
        }
        #endregion

        /// <summary>
        /// Finds the task to move and its neighbour at index + delta in the nearest enclosing
        /// ItemsControl, found by walking up the visual tree. It returns false when no list is
        /// found, when the target index is out of range (index 0 with delta -1 gives -1), when the
        /// target container is not realized, or when the two tasks are in different groups.
        /// hadFocus tells whether focus was inside the moved task's container.
        /// </summary>
        private bool GetTasksToMove(object sender, int delta, out TimerData toMove, out TimerData target, out bool hadFocus)
        {
            DependencyObject parent = sender as DependencyObject;
            while (parent != null && !(parent is ItemsControl))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            var list = parent as ItemsControl;
            
            if (list == null)
            {
                toMove = null;
                target = null;
                hadFocus = false;
                return false;
            }

            target = null;
            toMove = (TimerData)((Control)sender).DataContext;
            
            var container = list.ItemContainerGenerator.ContainerFromItem(toMove);

            var index = list.ItemContainerGenerator.IndexFromContainer(container);
            var targetIndex = index + delta;
            if (targetIndex < 0 || targetIndex >= list.Items.Count)
            {
                hadFocus = false;
                return false;
            }

            var targetContainer = list.ItemContainerGenerator.ContainerFromIndex(targetIndex);

            if (targetContainer == null)
            {
                hadFocus = false;
                return false;
            }

            target = (TimerData)((FrameworkElement)targetContainer).DataContext;

            hadFocus = FocusTreeHelper.HasFocusInVisualTree(container);

            return AreInSameGroup(toMove, target);
        }

        /// <summary>
        /// Compares the grouping property read by reflection from the name in GroupField. Two nulls
        /// count as the same group, one null as different, otherwise Equals decides. Without any
        /// grouping every pair is in the same group.
        /// </summary>
        private bool AreInSameGroup(TimerData task1, TimerData task2)
        {
            if (_controller.CurrentGrouping != null)
            {
                var property = typeof(TimerData).GetProperty(_controller.CurrentGrouping.GroupField);
                var val1 = property.GetValue(task1, null);
                var val2 = property.GetValue(task2, null);
                if (val1 == null || val2 == null)
                {
                    if (val1 != null || val2 != null)
                    {
                        return false;
                    }
                }
                else if (!val1.Equals(val2))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the action at once if the grouped list's containers are already generated;
        /// otherwise it is queued for ItemContainerGenerator_StatusChanged.
        /// </summary>
        private void RunWhenTasksReady(VoidDelegate action)
        {
            if (_taskListControl.ItemContainerGenerator.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                _runWhenTasksReady.Add(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Once generation completes, the queue is detached and each action is posted at
        /// ContextIdle priority, so it runs after the pending layout work rather than inside this
        /// status event.
        /// </summary>
        private void ItemContainerGenerator_StatusChanged(object sender, EventArgs e)
        {
            if (_taskListControl.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                var tasks = _runWhenTasksReady;
                _runWhenTasksReady = new List<VoidDelegate>();
                foreach (var task in tasks)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, task);
                }
            }
        }

        /// <summary>
        /// Focus is deferred until the containers exist, because ContainerFromItem returns null
        /// before then.
        /// </summary>
        private void SetTaskFocus(TimerData task)
        {
            this.RunWhenTasksReady(
                () =>
                    {
                        var element = (FrameworkElement)_taskListControl.ItemContainerGenerator.ContainerFromItem(task);
                        if (element != null)
                        {
                            element.ApplyTemplate();
                            FocusTreeHelper.SetFocusToFirstFocusableInVisualTree(element);
                        }
                    });
        }

        /// <summary>
        /// Moves the task up by moving its upper neighbour after it: for [A, B], moving B up gives
        /// target A and MoveAfter(A, B), leaving [B, A].
        /// </summary>
        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            TimerData toMove, target;
            bool hadFocus;
            if (GetTasksToMove(sender, -1, out toMove, out target, out hadFocus))
            {
                _controller.MoveAfter(target, toMove);
            }
        }

        /// <summary>
        /// Moves the task down by moving its lower neighbour before it: for [A, B], moving A down
        /// gives target B and MoveBefore(B, A), leaving [B, A].
        /// </summary>
        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            TimerData toMove, target;
            bool hadFocus;
            if (GetTasksToMove(sender, 1, out toMove, out target, out hadFocus))
            {
                _controller.MoveBefore(target, toMove);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Max_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
            else
            {
                WindowState = WindowState.Maximized;
            }
        }

        private void Min_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void ViewQuickStart_Click(object sender, RoutedEventArgs e)
        {
            WebPageConnector.Open("http://go.vendor.example?0D547689");
        }
        #endregion

        #region Hide / Restore Window

        /// <summary>
        /// Shows the window if it is hidden, returns a minimized window to its pre-minimize state,
        /// brings it forward, then recomputes the tray icon, which hides unless the always-show
        /// setting is on.
        /// </summary>
        private void Restore()
        {
            if (!IsVisible)
            {
                Show();
            }

            if (WindowState == WindowState.Minimized)
            {
                WindowState = _beforeMinimize;
            }

            Activate(); // Bring myself to foreground

            this.UpdateTrayIconVisibility();
        }

        /// <summary>
        /// source is what the user did and action is what the options ask for; when they match, the
        /// default behaviour proceeds. A close is cancelled here because the chosen action runs
        /// later through the dispatcher, after the current close or state-change handling returns.
        /// When that later action is Close, OnClosing runs again with source and action both Close
        /// and the window really closes. e is only read for a Close source, so minimize passes
        /// null.
        /// </summary>
        private void DoCloseAndMinimizeAction(
            CloseAndMinimizeAction source, 
            CloseAndMinimizeAction action, 
            CancelEventArgs e)
        {
            if (source == action)
            {
                return;
            }

            if (source == CloseAndMinimizeAction.Close)
            {
                e.Cancel = true;
            }

            Dispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                (Action<object>)(_ =>
                    {
                        switch (action)
                        {
                            case CloseAndMinimizeAction.Close:
                                this.Close();
                                break;

                            case CloseAndMinimizeAction.Minimize:
                                this.WindowState = WindowState.Minimized;
                                break;

                            // Hiding to the tray shows the icon and, only the first time, explains
                            // where the window went and then clears the first-time setting.
                            case CloseAndMinimizeAction.TrayIcon:
                                this.Hide();
                                this._notifyIcon.Visible = true;

                                if (ApplicationData.FirstTimeMinimize)
                                {
                                    _notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                                    _notifyIcon.BalloonTipTitle = "yaTimer Minimized to Notification Tray";
                                    _notifyIcon.BalloonTipText = "yaTimer Minimized to Notification Tray, you can change this setting from the options window";
                                    _notifyIcon.ShowBalloonTip(10000);
                                    ApplicationData.FirstTimeMinimize = false;
                                }

                                break;
                        }
                    }), 
                null);
        }
        #endregion ==============================

        #region Window Events

        /// <summary>
        /// Records the position only in Normal state and not while OnStateChanged is moving the
        /// window itself.
        /// </summary>
        protected override void OnLocationChanged(EventArgs e)
        {
            if (WindowState == WindowState.Normal && !_lockPosChange)
            {
                _currentLocation = RestoreBounds.TopLeft;
            }
            base.OnLocationChanged(e);
        }

        /// <summary>
        /// A minimize is handed to the configured minimize action, which may, for example, hide the
        /// window to the tray. Any other state is remembered for Restore, and on returning to
        /// Normal the window is moved back to the last recorded normal position with its current
        /// size.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                this.DoCloseAndMinimizeAction(CloseAndMinimizeAction.Minimize, ApplicationData.MinimizeAction, null);
            }
            else
            {
                _beforeMinimize = WindowState;
                if (WindowState == WindowState.Normal)
                {
                    if (_lockPosChange)
                    {
                        return;
                    }
                    _lockPosChange = true;
                    MoveWindow(
                        ((HwndSource)PresentationSource.FromVisual(this)).Handle,
                        (int) _currentLocation.X,
                        (int) _currentLocation.Y,
                        (int) Width,
                        (int) Height,
                        true);
                    _lockPosChange = false;
                }
            }

            base.OnStateChanged(e);
        }

        /// <summary>
        /// Unless a real close was requested, the configured close action may cancel the close. The
        /// window configuration is saved to settings only when the close goes ahead.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_closeRequest)
            {
                this.DoCloseAndMinimizeAction(CloseAndMinimizeAction.Close, ApplicationData.CloseAction, e);
                if (e.Cancel)
                {
                    return;
                }
                
            }

            ApplicationData.MainWindowPosition = new MainWindowConfiguration(this).ToInvariantString();

            base.OnClosing(e);
        }

        /// <summary>
        /// Double-clicking a task opens its editor; senders without a task as DataContext are
        /// ignored.
        /// </summary>
        private void TaskDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var task = ((Control)sender).DataContext as TimerData;
            if (task != null)
            {
                this._controller.EditTask(this, task);
            }
        }
        #endregion 

        #region Webbrowser script calls
        /// <summary>
        /// Grouping expressed as the name of the grouped property, with an empty string meaning no
        /// grouping. Setting an empty value shows the flat list; a name matching no grouping option
        /// leaves the current grouping unchanged.
        /// </summary>
        public string CurrentGroupingField
        {
            get
            {
                return _controller.CurrentGrouping == null ? string.Empty : _controller.CurrentGrouping.GroupField;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    SetGrouping(null);
                }
                else
                {
                    foreach (var item in _controller.GroupingOptions)
                    {
                        if (item.GroupField == value)
                        {
                            this.SetGrouping(item);
                            break;
                        }
                    }
                }
            }
        }
        #endregion

        #region StatusDisplay Handlers
        private MessageBoxResult ShowMessageBox(string message, string caption, MessageBoxButton buttons, MessageBoxImage icon)
        {
            return MessageBox.Show(this, message, caption, buttons, icon);
        }

        /// <summary>
        /// The hide timer is stopped first so a new message gets its full 5 seconds. The button
        /// shows only when buttonText is non-null, the popup slides open to PopupStatusSize over
        /// half a second, and the hide timer starts only for autoHide messages.
        /// </summary>
        private void DisplayMessage(string message, string buttonText, EventHandler clickEvent, bool autoHide)
        {
            _popupStatusHideTimer.Stop();
            _popupStatusText.Text = message;
            _popupStatusButton.Visibility = buttonText == null ? Visibility.Collapsed : Visibility.Visible;
            _popupStatusButton.Content = buttonText ?? "";
            _popupStatusCancelEvent = clickEvent;

            _popupStatus.BeginAnimation(FrameworkElement.HeightProperty, new DoubleAnimation(PopupStatusSize, new Duration(TimeSpan.FromSeconds(0.5))));
            if (autoHide)
            {
                _popupStatusHideTimer.Start();
            }
        }

        /// <summary>
        /// Hides at once by running the same code as the timer tick.
        /// </summary>
        private void HideMessage()
        {
            _popupStatusHideTimer.Stop();
            this.popupStatusHideTimer_Tick(null, null);
        }

        /// <summary>
        /// Stops the timer so it fires only once per message, drops the button callback and slides
        /// the popup closed over half a second.
        /// </summary>
        private void popupStatusHideTimer_Tick(object sender, EventArgs e)
        {
            _popupStatusHideTimer.Stop();
            _popupStatusCancelEvent = null;
            _popupStatus.BeginAnimation(FrameworkElement.HeightProperty, new DoubleAnimation(0, new Duration(TimeSpan.FromSeconds(0.5))));
        }

        private void popupStatusButton_Click(object sender, RoutedEventArgs e)
        {
            if (_popupStatusCancelEvent != null)
            {
                _popupStatusCancelEvent(this, EventArgs.Empty);
            }
        }
        #endregion

        Window IMainWindowFinder.MainWindow
        {
            get
            {
                return this;
            }
        }

        #region Unsupported code
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// Resets every task after confirmation; the dialog's default button is No.
        /// </summary>
        private void ResetAll_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                    this, 
                    "Are you sure you want to reset all tasks?", 
                    "Reset All", 
                    MessageBoxButton.YesNo, 
                    MessageBoxImage.Warning, 
                    MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                _controller.ResetAll();
            }
        }

        /// <summary>
        /// Hides the tray icon when the window closes, so the tray does not keep showing it after
        /// the window is gone.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
            }
        }

        /// <summary>
        /// Closes for real, bypassing the configured close action.
        /// </summary>
        public void CloseApplication()
        {
            _closeRequest = true;
            this.Close();
        }

        private void SetMyFocus(object sender, MouseButtonEventArgs e)
        {
            ((UIElement) sender).Focus();
        }

        /// <summary>
        /// Minus keys collapse the expander and plus keys expand it by setting the toggle's
        /// IsChecked.
        /// </summary>
        private void ExpanderToggleButton_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.OemMinus || e.Key == Key.Subtract)
            {
                ((System.Windows.Controls.Primitives.ToggleButton) sender).IsChecked = false;
            }
            else if (e.Key == Key.OemPlus || e.Key == Key.Add)
            {
                ((System.Windows.Controls.Primitives.ToggleButton) sender).IsChecked = true;
            }
        }

        /// <summary>
        /// Lists every dependency property a type exposes. Results are stored per type in the
        /// caller's dictionary, so each type is scanned only once per cache.
        /// </summary>
        private List<DependencyProperty> GetDependencyPropertiesFromType(Type type, Dictionary<Type, List<DependencyProperty>> cache)
        {
            List<DependencyProperty> result;
            if (cache.TryGetValue(type, out result))
            {
                return result;
            }

            result = new List<DependencyProperty>();
            foreach (PropertyDescriptor propDesc in TypeDescriptor.GetProperties(type, new Attribute[] { new PropertyFilterAttribute(PropertyFilterOptions.All) }))
            {
                var dpd = DependencyPropertyDescriptor.FromProperty(propDesc);
                if (dpd != null)
                {
                    var dp = dpd.DependencyProperty;
                    if (dp != null)
                    {
                        result.Add(dp);
                    }
                }
            }
            cache.Add(type, result);
            return result;
        }

        /// <summary>
        /// Lazily yields the binding expressions set on the element, then walks its visual children
        /// depth-first with the same cache.
        /// </summary>
        private IEnumerable<BindingExpression> FindBindingsRecursively(DependencyObject element, Dictionary<Type, List<DependencyProperty>> cache)
        {
            foreach (DependencyProperty dp in this.GetDependencyPropertiesFromType(element.GetType(), cache))
            {
                var expression = BindingOperations.GetBindingExpression(element, dp);
                var binding = BindingOperations.GetBinding(element, dp);
                if (binding != null && expression != null)
                {
                    yield return expression;
                }
            }

            int childCount = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < childCount; i++)
            {
                var childElement = VisualTreeHelper.GetChild(element, i);
                if (childElement is DependencyObject)
                {
                    foreach (var e in FindBindingsRecursively(childElement, cache))
                    {
                        yield return e;
                    }
                }
            }
        }

        /// <summary>
        /// Reloads tasks and rebuilds the lists. The open groups are read before reloading and
        /// restored afterwards. Both lists are collapsed and unbound first, so SetGrouping's
        /// early-return check fails and it rebinds even when the grouping is unchanged.
        /// </summary>
        internal void RefreshEverything()
        {
            _controller.LoadTasks();
            var openGroups = _controller.OpenGroups;
            _groupedList.Visibility = Visibility.Collapsed;
            _taskListControl.ItemsSource = null;
            _ungroupedList.Visibility = Visibility.Collapsed;
            _ungroupedList.ItemsSource = null;

            this.SetGrouping(_controller.CurrentGrouping);
            _controller.OpenGroups = openGroups;

            this.ClearAnimations();
        }

        /// <summary>
        /// Clears the animations of the panel hosting the grouped list's first container; without
        /// any generated container (for example while the flat list is shown) nothing happens.
        /// </summary>
        private void ClearAnimations()
        {
            var taskContainer = _taskListControl.ItemContainerGenerator.ContainerFromIndex(0);
            if (taskContainer != null)
            {
                var panel = VisualTreeHelper.GetParent(taskContainer) as AnimatedStackPanel;
                panel.ClearAnimations();
            }
        }

        /// <summary>
        /// Builds the window menu: the base entries come first, then a factory-made application
        /// menu adds its own and keeps this window as its owner. Opening the menu also dismisses
        /// the getting-started message.
        /// </summary>
        protected override void InitializeApplicationMenu(AdvancedMenu menu)
        {
            this._startupMsg.Visibility = Visibility.Collapsed;
            base.InitializeApplicationMenu(menu);
            var aMenu = this._appMenuFactory.Create();
            aMenu.InitializeApplicationMenu(menu);
            aMenu._owner = this;
        }

        /// <summary>
        /// Backs the comment popup for one timer activation: the popup edits Comment, and
        /// SaveComment writes it to the repository.
        /// </summary>
        private class TaskAskForCommentModel
        {
            private readonly Repository _repository;
            private readonly TimerActivation _timing;
            private readonly ICanDisplayStatus _status;

            private string _comment = "";

            public TaskAskForCommentModel(
                Repository repository, 
                TimerActivation timing, 
                ICanDisplayStatus status)
            {
                _repository = repository;
                _timing = timing;
                this._status = status;
            }

            public string Comment
            {
                get { return _comment; }
                set { _comment = value; }
            }

            /// <summary>
            /// Stores the comment on the activation and saves it inside a transaction. If Save
            /// throws, the using block disposes the transaction without committing and the popup
            /// stays open; on success the popup closes and a confirmation auto-hides.
            /// </summary>
            public void SaveComment()
            {
                using (var transaction = _repository.BeginTransaction())
                {
                    _timing.Comment = _comment;
                    _repository.Save(_timing);
                    transaction.Commit();
                    LightWeightPopup.ClosePopup();
                    this._status.DisplayMessage("Comment Saved", null, null, true);
                }
            }
        }

        /// <summary>
        /// Focusing the button first takes focus away from an edited text box; a TextBox.Text
        /// binding with the default LostFocus trigger then writes Comment before it is saved.
        /// </summary>
        private void AskForComment_SaveClick(object sender, RoutedEventArgs e)
        {
            ((FrameworkElement) sender).Focus();
            ((TaskAskForCommentModel) ((FrameworkElement) sender).DataContext).SaveComment();
        }

        /// <summary>
        /// Focuses the first TextBox among the popup's direct visual children only; deeper
        /// descendants are not searched.
        /// </summary>
        private void AskForComment_Load(object sender, RoutedEventArgs e)
        {
            var count = VisualTreeHelper.GetChildrenCount((DependencyObject)sender);
            for (int index = 0; index < count; index++)
            {
                var textbox = VisualTreeHelper.GetChild((DependencyObject)sender, index) as TextBox;
                if (textbox != null)
                {
                    textbox.Focus();
                    break;
                }
            }
        }

        #endregion

        /// <summary>
        /// An unchecked or indeterminate box is stored as false.
        /// </summary>
        private void DontShowStartupMessage_Checked(object sender, RoutedEventArgs e)
        {
            ApplicationData.DontShowStartupMessage = ((CheckBox)sender).IsChecked.GetValueOrDefault(false);
        }

        public DragReorder DragReorder
        {
            get
            {
                return this._dragDropManager;
            }
        }

        /// <summary>
        /// Open groups serialized as comma-terminated text, empty when there is no grouping. Null
        /// groups become "-"; when the grouping has no ObjectType each group's ToString is written,
        /// otherwise its int value in invariant culture. For example, groups null, 3 and 7 give
        /// "-,3,7,".
        /// </summary>
        public string OpenGroups
        {
            get
            {
                if (_controller.CurrentGrouping == null)
                {
                    return string.Empty;
                }

                StringBuilder sb = new StringBuilder();
                foreach (var item in _controller.OpenGroups)
                {
                    if (item == null)
                    {
                        sb.Append("-,");
                    }
                    else if (_controller.CurrentGrouping.ObjectType == null)
                    {
                        sb.Append(item + ",");
                    }
                    else
                    {
                        sb.Append(((int)item).ToString(System.Globalization.CultureInfo.InvariantCulture) + ",");
                    }
                }

                return sb.ToString();
            }
            // Parses the text from the getter. The trailing empty entry from the final comma fails
            // int.TryParse and is dropped; color names are kept only when ColorHelper.Find returns
            // a non-negative index, and then the ColorHelper.Colors entry at that index is added.
            // Without a grouping the value is ignored.
            set
            {
                if (_controller.CurrentGrouping == null)
                {
                    return;
                }
                var openGroups = new List<object>();
                
                foreach (var item in value.Split(','))
                {
                    if (item == "-")
                    {
                        openGroups.Add(null);
                    }
                    else if (_controller.CurrentGrouping.ObjectType == null)
                    {
                        int index = ColorHelper.Find(item);
                        if (index >= 0)
                        {
                            openGroups.Add(ColorHelper.Colors[index]);
                        }
                    }
                    else
                    {
                        int parsed;
                        if (int.TryParse(item, out parsed))
                        {
                            openGroups.Add(parsed);
                        }
                    }
                }
                _controller.OpenGroups = openGroups;
            }
        }
    }
}
