/*
 * Runs the update flow on the UI thread: check, ask the user, download with progress shown in the
 * status area, install, then offer a restart. Each step starts work in UpdateClient, whose
 * callbacks arrive on other threads. BackToMyThread sends each one to the window's dispatcher
 * before the matching handler runs. The static _currentUpdate marks which controller owns the
 * running flow, and every handler first checks that it still owns it. Cancelling only clears that
 * field, so results from work that is still running are then ignored.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.IO;
using LorriNo.Wpf.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace MultiTimer
{
    public class UpdatesController
    {
        /// <summary>
        /// Static, so only one update flow runs in the whole application however many controllers
        /// exist; null means no flow is running.
        /// </summary>
        private static UpdatesController _currentUpdate;

        private UpdateClient _updater = new UpdateClient();

        /// <summary>
        /// Decides whether an install failure offers the user the manual web-site route.
        /// </summary>
        private bool _userRequestedUpdate;

        private ICanDisplayStatus _mainWindow;

        public UpdatesController(ICanDisplayStatus status)
        {
            _mainWindow = status;
        }

        /// <summary>
        /// fromUser controls only whether a refusal is explained in a message box; automatic checks
        /// return quietly.
        /// </summary>
        public void CheckForUpdates(bool fromUser)
        {
            if (_currentUpdate != null)
                return;

            if (ApplicationData.IsExternal)
            {
                if (fromUser)
                    _mainWindow.ShowMessageBox("yaTimer can not auto-update when running from a removable drive", "yaTimer Updates",
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation);

                return;
            }

            if (!ApplicationData.CanUpdate)
            {
                if(fromUser)
                    _mainWindow.ShowMessageBox("yaTimer has already updated,\nClose and restart yaTimer to start using the newer version", "yaTimer Updates",
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation);

                return;
            }

            // Claimed before the check starts, so a second request returns at the first guard.
            _currentUpdate = this;

            _userRequestedUpdate = fromUser;

            _mainWindow.DisplayMessage("Checking For Updates...", "Cancel", CancelUpdate, false);

            _updater.CheckForUpdates(Update_CheckResultStub);
            // Recorded when the check starts, whether or not it later succeeds.
            ApplicationData.LastUpdateCheck = DateTime.Now;
        }

        private void Update_CheckResultStub(UpdateClient.UpdateDescription update)
        {
            BackToMyThread(new UpdateClient.CheckForUpdateResult(Update_CheckResult), update); 
        }

        private void Update_CheckResult(UpdateClient.UpdateDescription update)
        {
            if (_currentUpdate != this)
                return;

            if (update == null)
            {
                _mainWindow.DisplayMessage("No updates available", null, null, true);
                _currentUpdate = null;
            }
            else
            {
                // An unsupported or unrecognised runtime label turns the update into a web-site
                // download.
                bool needUpgrade = !IsRuntimeSupported(update.RequiredRuntime);

                // The heading adds the free-upgrade line only for the Free subscription, outside
                // trial, with a known version date later than LDate. The body picks the manual
                // message first, then the runtime message, and otherwise the feed's description.
                TaskDialogItem selection = 
                    TaskDialog.ShowDialog(
                        null,
                        "New Version Available",
                        new BitmapImage(new Uri("pack://application:,,,/images/UpdateIcon.png", UriKind.Absolute)),
                        "A new version of yaTimer is available" + (ApplicationData.SubscriptionMode == MultiTimer.SubscriptionMode.Free 
                        && !ApplicationData.IsTrial
                        && update.VersionDate != null
                        && update.VersionDate > ApplicationData.LDate
                        ? "\nYou can upgrade to the new version for free" : ""),
                        update.Manual 
                            ? "The system can not install this update automatically, you can download and install the update from the web site"
                            : needUpgrade
                                ? "The system can not install this update automatically because a required system component needs updating, you can download and install the update from the web site"
                                : update.Description,
                        new TaskDialogItem() 
                        {
                        Title = needUpgrade || update.Manual ? "Go to Web Site" : "Update Now (recommended)", 
                        Description = needUpgrade ? "You can download and install the update from the web-site" : "You can keep working while yaTimer is updating",
                        Tag = 1
                        },
                        new TaskDialogItem() 
                        { 
                            Title = "Update Later", 
                            Description = "Don't update now, remind me later",
                            Tag = 2
                        });

                // A closed dialog (null) counts the same as Update Later and shows "Update
                // canceled".
                if (selection == null || (int)selection.Tag == 2)
                {
                    CancelUpdate(null, null);
                    return;
                }

                if (update.Manual || needUpgrade)
                {
                    WebPageConnector.Open(WebPageConnector.UpgradePage);
                    // The flow ends here and nothing is downloaded.
                    _currentUpdate = null;
                    return;
                }

                _mainWindow.DisplayMessage("Downloading Updates...", "Cancel", CancelUpdate, false);

                _updater.DownloadUpdate(Update_DownloadProgressStub);

            }
        }

        /// <summary>
        /// "3.0" is accepted without a lookup, and any label other than the three below is
        /// rejected. Example: "3.5SP1" needs the v3.5 key's Install value to be 1 and its SP value
        /// to be at least 1. GetValue returns null for a missing key, and ?? turns that into 0, so
        /// an absent key means unsupported.
        /// </summary>
        private bool IsRuntimeSupported(string runtime)
        {
            if (runtime == "3.0")
                return true;
            if (runtime == "3.5")
                return ((int)(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5", "Install", 0) ?? 0)) == 1;
            if (runtime == "3.5SP1")
                return ((int)(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5", "Install", 0) ?? 0)) == 1
                    && !((int)(Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\NET Framework Setup\NDP\v3.5", "SP", 0) ?? 0) < 1);

            return false;
        }

        private void Update_DownloadProgressStub(double progress, bool? success)
        {
            BackToMyThread(new UpdateClient.DownloadUpdateProgress(Update_DownloadProgress), progress, success);
        }

        private void Update_DownloadProgress(double progress, bool? success)
        {
            if (_currentUpdate != this)
                return;

            // A null success is a progress report, e.g. "Downloading Updates (42%)"; Cancel stays
            // available so the user can still abandon the flow.
            if (success == null)
            {
                _mainWindow.DisplayMessage("Downloading Updates (" + progress.ToString() + "%)", "Cancel", CancelUpdate, false);
                return;
            }

            if (success == true)
            {
                _mainWindow.DisplayMessage("Installing Updates", null, null, false);

                // The install runs on a background thread, and its result comes back through
                // Update_InstallResultStub.
                _updater.InstallUpdates(Update_InstallResultStub);
            }
            else
            {
                _mainWindow.DisplayMessage("Download Failed", null, null, true);
                _currentUpdate = null;
            }
        }

        private void Update_InstallResultStub(bool installOk)
        {
            BackToMyThread(new UpdateClient.InstallUpdateResult(Update_InstallResult), installOk); 
        }

        private void Update_InstallResult(bool installOk)
        {
            if (_currentUpdate != this)
                return;

            // On failure the flow is released. Only a check the user started offers the web-site
            // alternative; an automatic one just hides the message.
            if (!installOk)
            {
                _mainWindow.HideMessage();
                _currentUpdate = null;

                if (_userRequestedUpdate &&
                    _mainWindow.ShowMessageBox("Automatic Update Installation Failed,\nDo you want to visit the yaTimer web site and update manually?",
                                       "Check For Updates",
                                       System.Windows.MessageBoxButton.YesNo,
                                       System.Windows.MessageBoxImage.Hand) == System.Windows.MessageBoxResult.Yes)
                {
                    WebPageConnector.Open(WebPageConnector.UpgradePage);
                }
                return;
            }

            // An immediate restart is offered only when the starter path is set and the file
            // exists; otherwise the user must restart by hand.
            string starterLocation = ApplicationData.StarterLocation;

            if (!string.IsNullOrEmpty(starterLocation) && File.Exists(starterLocation))
            {
                // _currentUpdate stays set on this branch whether or not the user restarts, so any
                // later CheckForUpdates returns at its first guard.
                if (_mainWindow.ShowMessageBox("To finish the update yaTimer needs to restart\nRestart Now?",
                        "Update Complete",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Asterisk)
                        == MessageBoxResult.Yes)
                {
                    ApplicationData.Restart();
                }
            }
            else
            {
                _mainWindow.ShowMessageBox("To finish the update yaTimer needs to restart\nPlease close and restart yaTimer",
                    "Update Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);

                _currentUpdate = null;
            }
        }

        /// <summary>
        /// Dispatcher.BeginInvoke takes the first argument separately from the rest, so param is
        /// split: (42.0, null) becomes 42.0 plus [null]. At least one parameter is required, or
        /// RemoveAt(0) throws. The handler runs later at Normal priority, and this call returns at
        /// once.
        /// </summary>
        private void BackToMyThread(Delegate action, params object[] param)
        {
            List<object> list = new List<object>(param);
            list.RemoveAt(0);
            _mainWindow.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                action, param[0], list.ToArray());
        }

        /// <summary>
        /// Has the event-handler shape so it can be given to DisplayMessage as the Cancel action.
        /// It only clears ownership: a running check or download carries on and its results are
        /// discarded.
        /// </summary>
        private void CancelUpdate(object sender, EventArgs e)
        {
            _currentUpdate = null;
            _mainWindow.DisplayMessage("Update canceled", null, null, true);
        }

    }
}
