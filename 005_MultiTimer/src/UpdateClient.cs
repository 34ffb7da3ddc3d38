/*
 * Checks a remote XML feed for an update that matches the running application and revision,
 * downloads the update file to a temp file, and hands that file to a local helper service over
 * .NET remoting to install it. The calls must run in order: the check fills _currentUpdate, the
 * download adds its LocalFile, and the install reads both. _busy, guarded by _lock, lets only one
 * operation run at a time. A request made while another is running returns without ever calling
 * its callback. Check and install run on their own threads, so their callbacks arrive off the
 * caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using System.Reflection;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Windows;
using System.Runtime.Remoting;
using Microsoft.Win32;
using System.Diagnostics;
using LorriNo.Wpf.Controls;
using LorriNo.Wpf;
using System.Globalization;


namespace MultiTimer
{
    internal class UpdateClient
    {
        /// <summary>
        /// Result of a successful check, read from the matched update element; LocalFile is filled
        /// in later by the download step.
        /// </summary>
        public class UpdateDescription
        {
            public string Version;
            public string Description;

            public string Location;
            /// <summary>
            /// Bytes decoded from the base64 text of the security element, passed unchanged to the
            /// install helper along with the downloaded file.
            /// </summary>
            public byte[] Sig;

            /// <summary>
            /// Temp file path, set when the download completes whether or not it succeeded; the
            /// install step sends this path.
            /// </summary>
            public string LocalFile;

            /// <summary>
            /// Runtime label from the feed; the controller treats any label it does not recognise
            /// as unsupported.
            /// </summary>
            public string RequiredRuntime;

            /// <summary>
            /// True only when the manual attribute is exactly "true"; the controller never installs
            /// such updates automatically.
            /// </summary>
            public bool Manual;

            /// <summary>
            /// Filled from every buy element at the feed root, not only from the matched update
            /// element.
            /// </summary>
            public List<BuyUpdateDescription> BuyDesc = new List<BuyUpdateDescription>();

            /// <summary>
            /// Null when the update element has no version-date attribute.
            /// </summary>
            public DateTime? VersionDate;
        }

        public class BuyUpdateDescription
        {
            public string Header;
            public string Description;
            public string Url;
        }

        /// <summary>
        /// Written by the check and read by download and install, so those two must follow a check
        /// that found an update. Each check resets it to null before it starts.
        /// </summary>
        private UpdateDescription _currentUpdate;

        /// <summary>
        /// True while a check, download or install is running.
        /// </summary>
        private bool _busy;

        public delegate void CheckForUpdateResult(UpdateDescription update);

        private object _lock = new object();

        private Thread _thread;

        /// <summary>
        /// Runs action on a new thread unless an operation is already running, in which case the
        /// request is dropped silently. The flag is set under the lock before the thread exists, so
        /// two callers can never both start one. The thread clears the flag when the action
        /// returns.
        /// </summary>
        private void RunInBackground(Action<object> action)
        {
            lock (_lock)
            {
                if (_busy)
                    return;
                _busy = true;

                _thread = new Thread(new ThreadStart(delegate
                {
                    action(null);
                    lock (_lock)
                    {
                        _busy = false;
                        _thread = null;
                    }
                }));
            }

            // Started outside the lock; no other caller can replace _thread in the meantime
            // because _busy is already true.
            _thread.Start();
        }

        public void CheckForUpdates(CheckForUpdateResult callback)
        {
            RunInBackground(delegate { CheckForUpdatesInternal(callback); });
        }

        /// <summary>
        /// Runs on the background thread, so the callback runs there too. Any failure (network,
        /// XML, a missing attribute or element) ends in callback(null), which is the same result as
        /// finding no matching update.
        /// </summary>
        private void CheckForUpdatesInternal(CheckForUpdateResult callback)
        {
            try
            {
                _currentUpdate = null;

                WebClient client = new WebClient();
                // Reload makes the request skip cached copies, so each check sees the current
                // feed.
                client.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.Reload);
                // Reports the app version, OS, pointer size (an IntPtr.Size of 4 gives 32bit, 8
                // gives 64bit), update revision and, in trial mode, a Trial marker.
                client.Headers.Add("User-Agent: yaTimer " + ApplicationData.VersionName +
                    " (" + Environment.OSVersion.VersionString +
                    ";" + (IntPtr.Size == 4 ? "32bit" : (IntPtr.Size == 8 ? "64bit" : "unknown")) +
                    ";rev" + ApplicationData.VersionForUpdate +
                    (ApplicationData.IsTrial ? ";Trial" : "")+ 
                    ";AutoUpdate)");

                // When UseDebugUrls is set the feed comes from a local server instead of the
                // public one.
                byte[] data = client.DownloadData(ApplicationData.UseDebugUrls ? "http://localhost:8001/updates/v1/updates-dbg.xml" : "http://www.lorrino.com/updates/v1/updates.xml");

                XmlDocument doc = new XmlDocument();
                doc.Load(new MemoryStream(data));

                // Matches an update element whose app attribute equals this application's name and
                // that has a from child whose version attribute equals the running revision; only
                // the first match is used.
                XmlNode node = doc.SelectSingleNode("/updates/update[@app=\"" + ApplicationData.ApplicationName +
                    "\" and from/@version=\"" + ApplicationData.VersionForUpdate +
                    "\"]");

                if (node == null)
                {
                    callback(null);
                    return;
                }

                _currentUpdate = new UpdateDescription();

                // to-version, src, runtime and manual are required. A missing attribute makes the
                // indexer return null, the .Value access throws, and the catch reports no update.
                _currentUpdate.Version = node.Attributes["to-version"].Value;
                _currentUpdate.Description = node.SelectSingleNode("description").InnerXml.Trim();
                // In debug mode the public host in src is rewritten to the local server, so the
                // download comes from the same place as the debug feed.
                _currentUpdate.Location = ApplicationData.UseDebugUrls ? node.Attributes["src"].Value.Replace("//www.lorrino.com/", "//localhost:8001/") : node.Attributes["src"].Value;
                _currentUpdate.Sig = Convert.FromBase64String(node.SelectSingleNode("security").InnerText);
                _currentUpdate.RequiredRuntime = node.Attributes["runtime"].Value;
                _currentUpdate.Manual = node.Attributes["manual"].Value == "true";
                // The date must be in the "o" round-trip format; any other format throws and the
                // whole check reports no update.
                _currentUpdate.VersionDate = node.Attributes["version-date"] != null ?
                    DateTime.ParseExact(node.Attributes["version-date"].Value, "o", CultureInfo.InvariantCulture) : (DateTime?)null;

                // A missing header, description or url becomes an empty string rather than a
                // failure.
                foreach (XmlElement ruBuy in doc.SelectNodes("/updates/buy"))
                {
                    XmlNode header = ruBuy.SelectSingleNode("header");
                    XmlNode description = ruBuy.SelectSingleNode("description");
                    XmlAttribute url = ruBuy.Attributes["url"];
                    _currentUpdate.BuyDesc.Add(new BuyUpdateDescription()
                    {
                        Header = header == null ? "" : header.InnerXml,
                        Description = description == null ? "" : description.InnerXml,
                        Url = url == null ? "" : url.Value,
                    });
                }

                callback(_currentUpdate);
            }
            catch (Exception)
            {
                callback(null);
            }
        }

        /// <summary>
        /// Unlike check and install, this starts no thread: it claims the busy flag and lets the
        /// asynchronous WebClient download do the waiting. The flag is released only when a final
        /// result (non-null success) arrives; progress reports leave it set.
        /// </summary>
        public void DownloadUpdate(DownloadUpdateProgress callback)
        {
            lock (_lock)
            {
                if (_busy)
                    return;

                _busy = true;
            }

            DownloadUpdateInternal(
                delegate(double p, bool? s)
                {
                    if (s != null)
                    {
                        lock (_lock)
                        {
                            _busy = false;
                        }
                    }

                    callback(p, s);
                });
        }

        /// <summary>
        /// Needs _currentUpdate from a successful check. If it is null or the URI is invalid, the
        /// exception ends in callback(0, false), which also releases the busy flag in
        /// DownloadUpdate.
        /// </summary>
        private void DownloadUpdateInternal(DownloadUpdateProgress callback)
        {
            WebClient client = null;
            try
            {
                client = new WebClient();
                client.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(
                    delegate(object sender, System.Net.DownloadProgressChangedEventArgs e)
                    {
                        // Progress reports always carry a null success, so the receiver can tell
                        // them apart from the final result.
                        callback(e.ProgressPercentage, null);
                    });

                // GetTempFileName creates an empty file with a unique name, which the download
                // then overwrites.
                string fileName = Path.GetTempFileName();

                client.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(
                    delegate(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
                    {
                        _currentUpdate.LocalFile = fileName;
                        // Success means the completed download reported no error.
                        callback(0, e.Error == null);
                    });

                client.DownloadFileAsync(new Uri(_currentUpdate.Location), fileName);
            }
            catch(Exception)
            {
                callback(0, false);
            }
        }

        /// <summary>
        /// success is null for progress reports, and true or false once the download has ended.
        /// </summary>
        public delegate void DownloadUpdateProgress(double percent, bool? success);

        public delegate void InstallUpdateResult(bool success);

        public void InstallUpdates(InstallUpdateResult callback)
        {
            RunInBackground(delegate { InstallUpdatesInternal(callback); });
        }

        /// <summary>
        /// Asks a helper service on the local machine to install the downloaded file, passing the
        /// signature, this process id and the entry assembly path. Reports true only if the remote
        /// call returns without throwing.
        /// </summary>
        private void InstallUpdatesInternal(InstallUpdateResult callback)
        {
            TcpChannel registered = null;
            try
            {
                // A fresh GUID name keeps repeated registrations from clashing, and bindTo limits
                // the channel to the loopback address.
                IDictionary props = new Dictionary<String, Object>();
                props["port"] = 0; // use any port
                props["typeFilterLevel"] = TypeFilterLevel.Low;
                props["name"] = Guid.NewGuid().ToString();
                props["bindTo"] = "127.0.0.1";

                // The Low type filter level on the server sink limits which types deserialization
                // accepts on this channel.
                TcpChannel channel = new TcpChannel(
                    props,
                    new BinaryClientFormatterSinkProvider(),
                    new BinaryServerFormatterSinkProvider() { TypeFilterLevel = TypeFilterLevel.Low }
                    );

                ChannelServices.RegisterChannel(channel, false);
                registered = channel;

                // Connect only builds a proxy for the fixed local endpoint. An unreachable service
                // therefore shows up as an exception from InstallUpdates, which lands in the
                // catch.
                AltaLix.v1.ServiceInterface helper = (AltaLix.v1.ServiceInterface)
                     RemotingServices.Connect(typeof(AltaLix.v1.ServiceInterface), "tcp://localhost:12431/AltaLix1");


                helper.InstallUpdates(
                    _currentUpdate.LocalFile,
                    _currentUpdate.Sig,
                    System.Diagnostics.Process.GetCurrentProcess().Id,
                    System.Reflection.Assembly.GetEntryAssembly().Location
                    );

                callback(true);
            }
            catch (Exception)
            {
                callback(false);
            }
            finally
            {
                // Each call registers a channel of its own, so it is given back here.
                if (registered != null)
                    ChannelServices.UnregisterChannel(registered);
            }
        }

        /// <summary>
        /// Last check result; null while a check runs and after a failed or empty check.
        /// </summary>
        public UpdateDescription CurrentUpdate
        {
            get
            {
                return _currentUpdate;
            }
        }
    }
}
