/*
 * Plugin entry that holds the central-service account settings and opens a yaTimerWebSystem
 * session object with them. The company is persisted through ConfigurationString, and the e-mail
 * and password through LoginDetails. A successful login writes its details back through
 * SetLoginDetails.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using LorriNo.Wpf.Controls;
using yaTimerSyncLib;
using yaTimerSyncLib.Plugin;
using yaTimerSyncLib.Sync;
using MultiTimer.Sync.Messages;
using ChangeSet = yaTimerSyncLib.Sync.ChangeSet;

namespace MultiTimer.Sync
{
    public class yaTimerWebSync : ISyncPlugin
    {
        private string _company;
        private string _email;
        private string _password;

        public Guid Id
        {
            // The same Guid is returned on every call.
            get { return new Guid("d46bfb49-1a59-441b-999e-03d407f9af93"); }
        }

        /// <summary>
        /// Only uiOwnerDuringSync is used; the new system gets this plugin as Owner so a successful
        /// login can update the stored details.
        /// </summary>
        public ISynchronizationPartner OpenSystem(Window uiOwnerDuringSync, Window uiOwnerNow)
        {
            return new yaTimerWebSystem()
                       {Owner = this, UiOwner = uiOwnerDuringSync, Company = _company, UserId = _email, Password = _password};
        }

        public string DisplayName
        {
            // With company "acme" this gives "yaTimer Central - acme"; with no company it is just
            // "yaTimer Central".
            get { return "yaTimer Central" + (_company != null ? " - " + _company : ""); }
        }

        public string SmallIconUri
        {
            get { return "pack://application:,,,/yaTimer;component/images/yaTimerWebSync.png";}
        }

        public string ConfigurationString
        {
            get { return _company ?? ""; }
            set { _company = value; }
        }

        public string LoginDetails
        {
            // Stored as email|password, e.g. "user|pw"; a null password gives "user|".
            get { return _email + "|" + (_password ?? ""); }
            // Both fields are reset first; text with no '|' leaves them null, text before the
            // first '|' becomes the e-mail, and a trailing '|' leaves the password null.
            set
            {
                _email = null;
                _password = null;

                if (String.IsNullOrEmpty(value))
                    return;

                var index = value.IndexOf('|');

                if (index == -1)
                    return;

                _email = value.Substring(0, index);
                if (index != value.Length-1)
                    _password = value.Substring(index + 1);
            }
        }

        internal void SetLoginDetails(string company, string userId, string password)
        {
            _company = company;
            _email = userId;
            _password = password;
        }
    }
}
