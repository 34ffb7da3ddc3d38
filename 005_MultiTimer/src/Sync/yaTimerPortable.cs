/*
 * Lets the program use a copy of yaTimer on a portable drive as a synchronization partner, and
 * also installs or upgrades such copies. CopyToPortableDrive and UpgradePortableDrive walk the
 * user through folder dialogs and message boxes, copy the program files and create, open or
 * upgrade the drive's yaTimer.db. Opening a session always goes through
 * ConditionalInitExternalSystem, which takes a lock on the folder, opens the database, enters
 * technical mode and builds a yaTimerSystem; CloseSystem undoes the mode and the lock. _path and
 * _name are shared by all members and saved and restored as one string through
 * ConfigurationString. A user cancel travels as CanceledByUserException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using MultiTimer.ConfigProviders;
using MultiTimer.UIControllers;
using LorriNo.Core.IoC;
using LorriNo.Core.Utils;
using CyvaRio.Utils;
using yaTimerSyncLib;
using yaTimerSyncLib.Sync;
using MessageBox = System.Windows.MessageBox;

namespace MultiTimer.Sync
{
	public class yaTimerPortable : ISyncPlugin
    {
        /// <summary>
        /// Built anew on each ConditionalInitExternalSystem call, so each session gets its own
        /// Repository, technical mode and yaTimerSystem.
        /// </summary>
        private Container _portableContainer;
        /// <summary>
        /// Folder on the portable drive that holds yaTimer.db and yaTimer.external; null until it
        /// is configured or chosen in a dialog.
        /// </summary>
        private string _path;
        private string _name;
        /// <summary>
        /// Used only by CopyToPortableDrive, to run the first sync right after a new copy is
        /// created.
        /// </summary>
        private SyncSourceController _syncUI;
        /// <summary>
        /// Replaced with a new manager at the start of every session; the one made by the
        /// constructor is never started.
        /// </summary>
        private SingleInstanceManager _singleInstance;
        /// <summary>
        /// Token from EnterTechnicalMode; it is disposed only by CloseSystem, and only while
        /// _system is set.
        /// </summary>
        private IDisposable _technicalMode;

        /// <summary>
        /// Non-null exactly while a session is open: OpenSystem returns it as is, and CloseSystem
        /// uses it to decide whether there is anything to release.
        /// </summary>
        private yaTimerSystem _system;

        private yaTimerPortable(SyncSourceController syncUI)
        {
            _syncUI = syncUI;
            _singleInstance = new SingleInstanceManager();
        }

        /// <summary>
        /// Returns false only when OpenSecondary gives a non-null result and the key read from
        /// yaTimer.external fails ApplicationData.CompareKey; in that case no files are copied and
        /// no upgrade runs. It uses its own container, so an open session is left alone.
        /// </summary>
        private bool UpgradePortableDb(string targetPath)
        {
            var localContainer = ContainerConfiguration.CreateContainer();
            var targetDb = System.IO.Path.Combine(targetPath, "yaTimer.db");
            using var repository = localContainer.GetObject<Repository>();
            var info = repository.OpenSecondary(targetDb);
            // A non-null result leads to the key check and then Repository.Upgrade. A null result
            // only recopies the program files and counts as success.
            if (info != null)
            {
                var options = new XmlConfigProvider(System.IO.Path.Combine(targetPath, "yaTimer.external"), ApplicationData.ApplicationName);
                if (ApplicationData.CompareKey(options.ReadValue("key", true)))
                {
                    UpgradePortableFiles(targetPath);
                    repository.Upgrade(targetDb, info);
                    return true;
                }
            }
            else
            {
                UpgradePortableFiles(targetPath);
                return true;
            }
            return false;
        }

        /// <summary>
        /// With createNewDb false, a null or wrong _path makes the user pick a folder until one
        /// holds yaTimer.db. With createNewDb true, targetPath is used as given and newInstanceName
        /// becomes the copy's name.
        /// </summary>
        private void ConditionalInitExternalSystem(bool createNewDb, string targetPath, string newInstanceName)
        {
            _path = targetPath;
            _portableContainer = ContainerConfiguration.CreateContainer();
            var folderDialog = new FolderBrowserDialog();
            // The description is set only after the first dialog closes, so the first prompt shows
            // no text and every later one shows the error text.
            while (!createNewDb && (_path == null || !File.Exists(System.IO.Path.Combine(_path, "yaTimer.db"))))
            {
                folderDialog.ShowNewFolderButton = false;
                if (folderDialog.ShowDialog() != DialogResult.OK)
                {
                    throw new CanceledByUserException();
                }
                folderDialog.Description = "Could not find a yaTimer copy at the selected location";
                _path = folderDialog.SelectedPath;
            }
            // Must run before the database is touched, so a portable copy that is already running
            // is never opened twice. The lock is keyed by the drive folder, and a stopped lock
            // can't start again, so each session takes a new one.
            _singleInstance = new SingleInstanceManager();
            if (!_singleInstance.Start(_path, false))
            {
                throw new Exception("Can't synchronize with a running copy of yaTimer,\nPlease close the portable copy and try again");
            }

            var targetDb = System.IO.Path.Combine(_path, "yaTimer.db");
            // When any step below fails, the repository is disposed and the lock is stopped before
            // the exception is passed on. That way a failed attempt leaves no lock behind, and the
            // caller's CloseSystem has nothing left to release.
            if (createNewDb)
            {
                var repository = _portableContainer.GetObject<Repository>();
                try
                {
                    repository.CreateSecondary(targetDb, newInstanceName);
                    _name = newInstanceName;
                }
                catch
                {
                    repository.Dispose();
                    repository = null;
                    _singleInstance.Stop();
                    throw;
                }
            }
            else if (File.Exists(targetDb))
            {
                var repository = _portableContainer.GetObject<Repository>();
                try
                {
                    var info = repository.OpenSecondary(targetDb);
                    if (info != null)
                    {
                        var options = new XmlConfigProvider(System.IO.Path.Combine(_path, "yaTimer.external"), ApplicationData.ApplicationName);
                        // An old database is upgraded only when the drive's stored key matches
                        // this installation, and only if the user says yes. Answering no ends the
                        // session as a user cancel rather than as an error.
                        if (ApplicationData.CompareKey(options.ReadValue("key", true)))
                        {
                            if (MessageBox.Show("The yaTimer installation on the portable drive is out of date,\nDo you want to upgrade it now?", "yaTimer", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            {
                                UpgradePortableFiles(_path);
                                repository.Upgrade(targetDb, info);
                            }
                            else
                            {
                                throw new CanceledByUserException();
                            }
                        }
                        else
                        {
                            throw new Exception("Portable copy is out of date, can't synchronize with it");
                        }
                    }
                    // Read after any upgrade, so the display name comes from the database as it is
                    // now.
                    _name = repository.DbName;
                }
                catch
                {
                    repository.Dispose();
                    repository = null;
                    _singleInstance.Stop();
                    throw;
                }
            }
            else
            {
                throw new Exception("Can't find a yaTimer copy to synchronize with");
            }
            // Runs last, after the database is ready, and sets _system. DisplayName is read only
            // after _name is set, so it gives the chosen or stored name rather than a name built
            // from the path.
            _technicalMode = _portableContainer.GetObject<DomainTechnicalMode>().EnterTechnicalMode();
            _system = _portableContainer.GetObject<yaTimerSystem>(new Dictionary<string, object>{{"owner", this}});
            _system.Name = DisplayName;
        }

        /// <summary>
        /// pathHint preselects the folder only if it names a folder that exists. The folder must
        /// hold yaTimer.external before anything is copied. All outcomes, including errors, are
        /// reported in message boxes, and nothing is thrown to the caller.
        /// </summary>
        public void UpgradePortableDrive(Window uiOwner, string pathHint)
        {
            var folderDialog = new FolderBrowserDialog();
            folderDialog.ShowNewFolderButton = false;
            folderDialog.Description = "Please select the folder where yaTimer is installed";
            if (!string.IsNullOrEmpty(pathHint) && Directory.Exists(pathHint))
                folderDialog.SelectedPath = pathHint;
            if (folderDialog.ShowDialog() == DialogResult.OK)
            {
                var path = folderDialog.SelectedPath;
                if (!File.Exists(System.IO.Path.Combine(path, "yaTimer.external")))
                {
                    MessageBox.Show(uiOwner,
                        "Can't find a copy of yaTimer at the specified location",
                        "yaTimer", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                try
                {
                    // False here means the drive's key did not match, which the message treats as
                    // a copy made on another computer.
                    if (!UpgradePortableDb(path))
                    {
                        MessageBox.Show(uiOwner,
                        "This copy of yaTimer was created on another computer,\nPlease use the same computer to upgrade it.",
                        "yaTimer", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        MessageBox.Show(uiOwner,
                            "yaTimer successfully copied to external drive",
                            "yaTimer", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog.LogError(ex, "Sync/UpgradePortable");
                    MessageBox.Show(uiOwner,
                        "Can't copy yaTimer to specified location\n" + ex.Message,
                        "Can't copy yaTimer", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Returns the chosen folder when a copy was created or upgraded, and null for failure or
        /// cancel. A folder that already holds yaTimer.db is upgraded. Any other folder gets a new
        /// install, a new database and an immediate sync.
        /// </summary>
        public string CopyToPortableDrive(Window uiOwner)
        {
            try
            {
                var folderDialog = new FolderBrowserDialog();
                folderDialog.ShowNewFolderButton = true;
                folderDialog.Description = "Please select the folder to copy yaTimer to";
                if (folderDialog.ShowDialog() == DialogResult.OK)
                {
                    var path = folderDialog.SelectedPath;
                    if (File.Exists(System.IO.Path.Combine(path, "yaTimer.db")))
                    {
                        if (MessageBox.Show(uiOwner,
                            "An existing copy of yaTimer found,\ndo you want to upgrade it to this version?",
                        "yaTimer", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            try
                            {
                                if (!UpgradePortableDb(path))
                                {
                                    MessageBox.Show(uiOwner,
                                    "This copy of yaTimer was created on another computer,\nPlease use the same computer to upgrade it.",
                                    "yaTimer", MessageBoxButton.OK, MessageBoxImage.Error);
                                    return null;
                                }
                                else
                                {
                                    MessageBox.Show(uiOwner,
                                        "yaTimer successfully copied to external drive",
                                        "yaTimer", MessageBoxButton.OK, MessageBoxImage.Information);
                                    return path;
                                }
                            }
                            catch (Exception ex)
                            {
                                ErrorLog.LogError(ex, "Sync/CopyPortable");
                                MessageBox.Show(uiOwner,
                                    "Can't copy yaTimer to specified location\n" + ex.Message,
                                    "Can't copy yaTimer", MessageBoxButton.OK, MessageBoxImage.Error);
                                return null;
                            }
                        }
                        else
                        {
                            // Caught by the outer handler below, which shows "Operation Canceled"
                            // and returns null.
                            throw new CanceledByUserException();
                        }
                    }
                    else
                    {
                        var name = GetString.ShowDialog(uiOwner, "Choose a Name for the Portable Drive",
"Please enter a name for the portable copy of yaTimer\nThis name will be displayed in the task list title area\n to help distinguish between the locally installed copy and\n the copy on the portable drive", "Name:", "Example: Jake's USB Drive",
string.Empty, null);
                        // A null result from the name dialog ends the operation quietly, without
                        // the cancel message.
                        if (name == null) return null;
                        try
                        {
                            // Order matters here: files are prepared and copied first, then the
                            // new database is created and opened. The sync runs against this
                            // plugin while the session is open, and CloseSystem releases the lock
                            // and technical mode at the end.
                            ApplicationData.PrepeareExternal(path);
                            CopyPortableFiles(path);
                            ConditionalInitExternalSystem(true, path, name);
                            _syncUI.SyncWithSpacific(uiOwner, this, false);
                            CloseSystem();
                            MessageBox.Show(uiOwner,
                                "yaTimer successfully copied to portable drive",
                                "yaTimer", MessageBoxButton.OK, MessageBoxImage.Information);
                            return path;
                        }
                        catch (CanceledByUserException)
                        {
                            // Rethrown so the outer handler reports it as a cancel rather than as
                            // a copy failure.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Closes whatever session was opened before the failure; when none was
                            // opened, this does nothing.
                            CloseSystem();
                            ErrorLog.LogError(ex, "Sync/CopyPortable");
                            MessageBox.Show(uiOwner,
                                "Can't copy yaTimer to specified location\n" + ex.Message,
                                "Can't copy yaTimer", MessageBoxButton.OK, MessageBoxImage.Error);
                            return null;
                        }
                    }
                }
            }
            catch (CanceledByUserException)
            {
                MessageBox.Show(uiOwner, "Operation Canceled",
                    "Copy to portable drive", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return null;
        }

        /// <summary>
        /// The x86 and x64 folders are created first, because File.Copy does not create missing
        /// folders. The running yaTimer.exe is copied as yaTimer.dll, and
        /// yaTimerExternalStarter.exe takes the yaTimer.exe name on the drive. Existing files are
        /// overwritten.
        /// </summary>
        private void CopyPortableFiles(string targetPath)
        {
            EnsureDirectoyExists(targetPath, "x86");
            EnsureDirectoyExists(targetPath, "x64");
            // Files are taken from the folder of the running assembly, so they match the version
            // that is doing the copy.
            var location = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            CopyHelper(location, targetPath, "yaTimer.exe", "yaTimer.dll");
            CopyHelper(location, targetPath, "yaTimerExternalStarter.exe", "yaTimer.exe");
            CopyHelper(location, targetPath, @"x86\System.Data.SQLite.dll");
            CopyHelper(location, targetPath, @"x86\e_sqlite3.dll");
            CopyHelper(location, targetPath, @"x64\System.Data.SQLite.dll");
            CopyHelper(location, targetPath, @"x64\e_sqlite3.dll");
            CopyHelper(location, targetPath, "AltaLix1.dll");
            CopyHelper(location, targetPath, "CyvaRio.dll");
            CopyHelper(location, targetPath, "SelvevexWpf.dll");
            CopyHelper(location, targetPath, "yaTimerSyncLib.dll");
            CopyHelper(location, targetPath, "yaTimerProxies.dll");
        }

        private void EnsureDirectoyExists(string baseDir, string subDir)
        {
            var targetPath = System.IO.Path.Combine(baseDir, subDir);
            if (!Directory.Exists(targetPath))
                Directory.CreateDirectory(targetPath);
        }

        private void CopyHelper(string srcPath, string targetPath, string filename)
        {
            CopyHelper(srcPath, targetPath, filename, filename);
        }

        private void CopyHelper(string srcPath, string targetPath, string srcFile, string targetFile)
        {
            // The final true overwrites existing target files, which is what lets an upgrade
            // replace older files in place.
            File.Copy(System.IO.Path.Combine(srcPath, srcFile), System.IO.Path.Combine(targetPath, targetFile), true);
        }

        /// <summary>
        /// Setting this only replaces the folder: _name, and any open session, are kept.
        /// </summary>
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        /// <summary>
        /// An upgrade copies the same file set as a fresh install.
        /// </summary>
        private void UpgradePortableFiles(string targetPath)
        {
            CopyPortableFiles(targetPath);
        }
        #region ISyncPlugin Members

        /// <summary>
        /// Returns the open session when there is one. Otherwise it opens one from _path, which may
        /// show the folder dialog when _path is unset or holds no yaTimer.db.
        /// </summary>
        public yaTimerSyncLib.Sync.ISynchronizationPartner OpenSystem(System.Windows.Window uiOwnerDuringSync, System.Windows.Window uiOwnerNow)
        {
            if (_system != null)
            {
                return _system;
            }
            ConditionalInitExternalSystem(false, _path, null);
            return _system;
        }

        public Guid Id
        {
            // Builds the same fixed GUID on every call.
            get { return new Guid("B879FD52-E671-11DD-9926-EFAC56D89593"); }
        }

        public string DisplayName
        {
            get
            {
                // With a path and a name, the name is used. With a path only, the result is for
                // example "yaTimer on E:\yaTimer". With no path, a generic label is used.
                if (_path != null)
                {
                    if (_name != null)
                    {
                        return _name;
                    }
                    return "yaTimer on " + _path;
                }
                else
                {
                    return "yaTimer on Portable Drive";
                }
            }
        }

        /// <summary>
        /// Combines path and name as "path;name". For example, "E:\yaTimer;Jake" parses back to
        /// path "E:\yaTimer" and name "Jake". The split is at the first ';', so a name may contain
        /// ';' but a path may not. A blank or whitespace path gives "", and a blank name gives the
        /// path alone.
        /// </summary>
        public string ConfigurationString
        {
            get 
            {
                if (_path == null || _path.Trim().Length == 0)
                {
                    return "";
                }
                else if (_name == null || _name.Trim().Length == 0)
                {
                    return _path;
                }
                else
                {
                    return _path + ";" + _name;
                }
            }
            set
            {
                // Null or whitespace clears both fields. A value with a trailing ';' leaves _name
                // empty, and the getter then writes the path alone.
                if (value == null || value.Trim().Length == 0)
                {
                    _path = null;
                    _name = null;
                }
                else if (value.IndexOf(';') == -1)
                {
                    _path = value;
                    _name = null;
                }
                else
                {
                    int index = value.IndexOf(';');
                    _path = value.Substring(0, index);
                    _name = value.Substring(index + 1);
                }
            }
        }

        public string LoginDetails
        {
            // This plugin needs no login, so it always reports an empty string and ignores
            // assigned values.
            get { return ""; }
            set { }
        }

        public string SmallIconUri
        {
            // WPF pack URI of an image resource in the yaTimer assembly.
            get { return "pack://application:,,,/yaTimer;component/images/usb_16.png"; }
        }

        #endregion

        /// <summary>
        /// Calling it again after a close, or before any session opened, does nothing. _system is
        /// cleared first, so a later OpenSystem builds a new session with a new lock.
        /// </summary>
        internal void CloseSystem()
        {
            if (_system != null)
            {
                _system = null;
                _technicalMode.Dispose();
                _singleInstance.Stop();
            }
        }
	}
}
