/*
 * Acts as the server-side partner in a sync run, turning each sync step into one or more HTTP
 * requests to the central service. Every request goes through Call, which binary-serializes a
 * request message, posts it, and either reads back a reply message or turns an error reply into an
 * exception. BeginSync logs in, prompting for credentials on the UI thread as needed, and stores
 * the session id that every later step sends, so it has to succeed first. GetChanges and
 * ProcessChanges move change sets in several round trips and merge the partial results.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using MultiTimer.Sync.Messages;
using LorriNo.Wpf.Controls;
using yaTimerSyncLib;
using yaTimerSyncLib.Sync;
using ChangeSet = yaTimerSyncLib.Sync.ChangeSet;

namespace MultiTimer.Sync
{
    public class yaTimerWebSystem : ISynchronizationPartner2
    {
        /// <summary>
        /// The login dialog and message boxes run on this window's dispatcher, so BeginSync can be
        /// called from another thread.
        /// </summary>
        public Window UiOwner;
        public string Company;
        public string UserId;
        /// <summary>
        /// A null password makes BeginSync prompt before its first login attempt.
        /// </summary>
        public string Password;
        /// <summary>
        /// When set, this receives the details of a successful login so the next OpenSystem can
        /// reuse them.
        /// </summary>
        public yaTimerWebSync Owner;
        /// <summary>
        /// Set only by a successful BeginSync and sent with every later request.
        /// </summary>
        private string _sessionId;
        /// <summary>
        /// True once a session exists; Rollback checks it so no rollback is sent before a login.
        /// </summary>
        private bool _opened = false;

        /// <summary>
        /// Makes one blocking round trip: it serializes the request into memory, POSTs it, and
        /// deserializes the response body as the reply.
        /// </summary>
        private TReply Call<TRequest, TReply>(TRequest request)
        {
            var sw = new Stopwatch();
            sw.Start();

            // The same formatter writes the request and reads the reply; its binder limits which
            // types the reply may create.
            var bf = new BinaryFormatter { Binder = new ReplyBinder() };
            var ms = new MemoryStream();

            bf.Serialize(ms, request);
            var myConnectionToServer =
                (HttpWebRequest)
                WebRequest.Create(ApplicationData.UseDebugUrls ? "http://localhost:56566/API/yaTimerInterface.aspx" : "https://api.timercentral.example/API/yaTimerInterface.aspx");
            // The timeout is in milliseconds: 1,200,000 ms is 20 minutes.
            myConnectionToServer.Timeout = 1200000;
            myConnectionToServer.Method = "POST";
            myConnectionToServer.ContentLength = ms.Length;
            myConnectionToServer.ContentType = "application/x-www-form-urlencoded";

            var stOut = myConnectionToServer.GetRequestStream();
            // GetBuffer returns the stream's whole internal array, which can be longer than the
            // data, so only Length bytes are written.
            stOut.Write(ms.GetBuffer(), 0, (int) ms.Length);
            stOut.Close();

            using var response = (HttpWebResponse) myConnectionToServer.GetResponse();
            using var receiveStream = response.GetResponseStream();
            var reply = bf.Deserialize(receiveStream);

            receiveStream.Close();
            response.Close();

            // Server-side failures come back as an ErrorReply object; an expired session gets its
            // own message, and any other status gets a generic one.
            if (reply is ErrorReply)
            {
                var status = ((ErrorReply) reply).Status;
                if (status == ErrorStatus.SessionExpired)
                    throw new Exception("Connection Expired, Please try again");
                throw new Exception("Unexpected error, Please try again");
            }

            sw.Stop();

            // Throws InvalidCastException if the server answers with a reply type other than
            // TReply.
            return (TReply) reply;
        }

        /// <summary>
        /// Lets a reply build only the sync messages and the plain values they carry, so a
        /// tampered response can't make any other object.
        /// </summary>
        private class ReplyBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Passing true makes an unresolvable type name throw instead of returning null.
                var type = Type.GetType(typeName + ", " + assemblyName, true);
                if (!IsAllowed(type))
                    throw new SerializationException("Unexpected type in the reply: " + typeName);
                return type;
            }

            private static bool IsAllowed(Type type)
            {
                // Arrays are judged by their element type, recursively, so int[][] passes.
                if (type.IsArray)
                    return IsAllowed(type.GetElementType());
                // Generic types pass only if they are core-library System.Collections.Generic
                // types whose type arguments all pass, e.g. List<string> or Dictionary<string,
                // int>.
                if (type.IsGenericType)
                    return type.Assembly == typeof(object).Assembly && type.Namespace == "System.Collections.Generic" && type.GetGenericArguments().All(IsAllowed);
                // Any other type must be a primitive, an enum, object, string, decimal, DateTime
                // or TimeSpan, a type in the message namespace, or any type from the sync
                // library's assembly.
                return type.IsPrimitive || type.IsEnum || type == typeof(object) || type == typeof(string) || type == typeof(decimal)
                    || type == typeof(DateTime) || type == typeof(TimeSpan) || type.Namespace == typeof(ErrorReply).Namespace || type.Assembly == typeof(ChangeSet).Assembly;
            }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public string Name
        {
            get { return "yaTimer Central"; }
        }

        public string[] SupportedTypes
        {
            // Reports the same supported types as yaTimerSystem.
            get { return yaTimerSystem.GetSupportedTypes(); }
        }

        /// <summary>
        /// Loops until the server accepts the login, the user cancels, the account is reported
        /// expired, or an unhandled status arrives.
        /// </summary>
        public void BeginSync()
        {
            // A stored password is tried first without a prompt and is kept if it works; after a
            // prompt, the dialog's remember box decides instead.
            bool askForPassword = Password == null;
            bool rememberPassword = !askForPassword;
            BeginSyncReply reply;
            do
            {
                if (askForPassword)
                {
                    bool canceld = false;
                    // Invoke blocks until the dialog closes, so canceld and the credential fields
                    // are already set when the check below runs.
                    UiOwner.Dispatcher.Invoke(DispatcherPriority.Send, new Action<object>((o) =>
                    {
                        var dlg = new yaTimerWebLogin();
                        dlg.Owner = UiOwner;
                        dlg._companyBox.Text = Company ?? "";
                        dlg._userIdBox.Text = UserId ?? "";
                        if (!dlg.ShowDialog().GetValueOrDefault())
                        {
                            canceld = true;
                            return;
                        }
                        Company = dlg._companyBox.Text;
                        UserId = dlg._userIdBox.Text;
                        Password = dlg._passwordBox.Password;
                        rememberPassword = dlg._rememberBox.IsChecked.GetValueOrDefault();
                        askForPassword = false;
                    }), new object[1]);

                    // Closing the dialog without OK aborts the sync through
                    // CanceledByUserException.
                    if (canceld)
                        throw new CanceledByUserException();
                }
                reply = Call<BeginSyncRequest, BeginSyncReply>(
                    new BeginSyncRequest()
                    {
                        Company = Company,
                        UserId = UserId,
                        Password = Password,
                        ClientVersion = ApplicationData.VersionForUpdate,
                        DbId = "",
                        LicenseKey = "",
                    });
                switch (reply.Status)
                {
                    // This is the only branch that leaves with a session; Owner gets the password
                    // only when remembering was chosen, and a null otherwise clears any saved one.
                    case BeginSyncStatus.Success:
                        _sessionId = reply.SessionId;
                        _opened = true;
                        if (Owner != null)
                            Owner.SetLoginDetails(Company, UserId, rememberPassword ? Password : null);
                        return;
                    case BeginSyncStatus.WrongCompany:
                        UiOwner.Dispatcher.Invoke(DispatcherPriority.Send, new Action<object>((o) =>
                        {
                            MessageBox.Show(UiOwner, "Wrong company name, please check your spelling and try again", "Can't log into yaTimer Central", MessageBoxButton.OK, MessageBoxImage.Error);
                        }), new object[1]);
                        // Credential and version failures reopen the login dialog on the next
                        // pass, prefilled with the last company and user id.
                        askForPassword = true;
                        break;
                    case BeginSyncStatus.WrongUserIdOrPassword:
                        UiOwner.Dispatcher.Invoke(DispatcherPriority.Send, new Action<object>((o) =>
                        {
                            MessageBox.Show(UiOwner, "Wrong e-mail address or password, please check your spelling and try again", "Can't log into yaTimer Central", MessageBoxButton.OK, MessageBoxImage.Error);
                        }), new object[1]);
                        askForPassword = true;
                        break;
                    case BeginSyncStatus.WrongVersion:
                        UiOwner.Dispatcher.Invoke(DispatcherPriority.Send, new Action<object>((o) =>
                        {
                            MessageBox.Show(UiOwner, "You must upgrade yaTimer to the latest version to keep using yaTimer Central, please click the \"check for updates\" button in the about window or options window", "Can't log into yaTimer Central", MessageBoxButton.OK, MessageBoxImage.Error);
                        }), new object[1]);
                        askForPassword = true;
                        break;
                    case BeginSyncStatus.AccountInUse:
                        // Waits 10 seconds and retries with the same credentials without asking
                        // the user, for as long as the server keeps reporting the account as in
                        // use.
                        Thread.Sleep(10000);
                        break;
                    case BeginSyncStatus.AccountExpired:
                        UiOwner.Dispatcher.Invoke(DispatcherPriority.Send, new Action<object>((o) =>
                        {
                            TaskDialog.ShowDialog(UiOwner,
                                                  "Can't log into yaTimer Central",
                                                  null,
                                                  @"Your yaTimer Central account is blocked or has expired, please log into your account using the web site to view and correct the problem",
                                                  null,
                                                  new TaskDialogItem()
                                                      {
                                                          Title = @"Log into the web site",
                                                          Description = @"View and fix the issue",
                                                          Click = (s, i) =>
                                                                  {
                                                                      // Opens the account's sign-in page, with the company
                                                                      // as part of the host name and the URL-encoded user
                                                                      // id as a query value.
                                                                      WebPageConnector.Open(@"http://" + Company + @".timercentral.example/SignIn/Index.castle?email=" +
                                                                                            System.Web.HttpUtility.UrlEncode(UserId));
                                                                      return true;
                                                                  }
                                                      },
                                                  new TaskDialogItem()
                                                      {
                                                          Title = @"Cancel",
                                                          Description = @"Return to yaTimer",
                                                      }
                                                  );
                        }), new object[1]);
                        // Whichever option the user picked, the sync stops once the dialog closes.
                        throw new CanceledByUserException();
                    // Any other status returns with no session id set and _opened still false.
                    default:
                        return;
                }
            } while (true);
        }

        /// <summary>
        /// Needs a prior successful BeginSync, like every method below that sends _sessionId.
        /// </summary>
        public KnownUpdates GetKnownUpdates()
        {
            var reply = Call<GetKnownUpdatesRequest, GetKnownUpdatesReply>(
                new GetKnownUpdatesRequest() {SessionId = _sessionId});

            return reply.KnownUpdates;
        }

        /// <summary>
        /// Sends the same knowledge repeatedly and merges each returned piece; the loop ends only
        /// when a reply carries a null ChangeSet, so even an empty result costs one round trip.
        /// </summary>
        public ChangeSet GetChanges(string[] otherSideSupportedTypes, KnownUpdates knowlage)
        {
            var result = new ChangeSet();
            do
            {
                var reply = Call<GetChangesStreamingRequest, GetChangesStreamingReply>(
                    new GetChangesStreamingRequest() { SessionId = _sessionId, Knowlage = knowlage});
                if (reply.ChangeSet == null)
                    break;
                result = ChangeSet.Merge(result, reply.ChangeSet);
            } while (true);
            
            return result;
        }

        /// <summary>
        /// Sends the pieces made by changes.Split(50) and merges the conflicts from each reply,
        /// then sends one last request with null Changes and merges its conflicts too. That closing
        /// request is sent even when there are no pieces.
        /// </summary>
        public ConflictSet ProcessChanges(KnownUpdates remoteKnowlage, ChangeSet changes)
        {
            var result = new ConflictSet();
            
            foreach (var changeSet in changes.Split(50))
            {
                var reply = Call<ProcessChangesStreamingRequest, ProcessChangesStreamingReply>(
                    new ProcessChangesStreamingRequest()
                    {
                        SessionId = _sessionId,
                        RemoteKnowlage = remoteKnowlage,
                        Changes = changeSet,
                    });

                result = ConflictSet.Merge(result, reply.ConflictSet);
            }

            var reply2 = Call<ProcessChangesStreamingRequest, ProcessChangesStreamingReply>(
                new ProcessChangesStreamingRequest()
                    {
                        SessionId = _sessionId,
                        RemoteKnowlage = remoteKnowlage,
                        Changes = null,
                    });
            result = ConflictSet.Merge(result, reply2.ConflictSet);

            return result;
        }

        public void ProcessConflicts(ChangeSet toUpdate, ChangeSet toAdd)
        {
            Call<ProcessConflictsRequest, ProcessConflictsReply>(
                new ProcessConflictsRequest() {SessionId = _sessionId, ToUpdate = toUpdate, ToAdd = toAdd});
        }

        public void PrepareForCommit(KnownUpdates remoteKnowlage)
        {
            Call<PrepareForCommitRequest, PrepareForCommitReply>(
                new PrepareForCommitRequest() { SessionId = _sessionId, RemoteKnowlage = remoteKnowlage });
        }

        public void Commit()
        {
            Call<CommitRequest, CommitReply>(
                new CommitRequest() { SessionId = _sessionId });
        }

        public void Rollback()
        {
            if (!_opened)
                return;

            Call<RollbackRequest, RollbackReply>(
                new RollbackRequest() { SessionId = _sessionId });
        }

        /// <summary>
        /// There is nothing to release, because each Call opens and closes its own HTTP request.
        /// </summary>
        public void Close()
        {
        }

        public void KeepAlive()
        {
            Call<KeepAliveRequest, KeepAliveReply>(
                new KeepAliveRequest { SessionId = _sessionId });
        }

        /// <summary>
        /// Reports an error text for this session; any exception from Call is caught here, so
        /// reporting an error never throws.
        /// </summary>
        public void RecordError(string error)
        {
            try
            {
                Call<SyncErrorRequest, SyncErrorReply>(
                    new SyncErrorRequest { SessionId = _sessionId, ErrorText = error });
            }
            catch
            {
                // If we fails - we fails...
            }
        }
    }
}
