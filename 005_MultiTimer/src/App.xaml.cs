using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using LorriNo.Core.IoC;
using LorriNo.Core.Utils;
using CyvaRio.Utils;
using System.Text;
using System.IO;
using System.Net;
using System.Reflection;
using LorriNo.Wpf.Controls;

namespace MultiTimer
{
	public partial class App : Application
	{
		private Repository data;

		private Container _container;
		private SingleInstanceManager _singleInstance;

		private static bool _reportingError = false;

		private System.Threading.Thread _updateSubscriptionThread = null;

		private void App_Startup(object sender, StartupEventArgs e)
		{
			// Overrides the default Language for every FrameworkElement so WPF bindings and
			// converters format dates and numbers with the user's current culture instead of the
			// en-US default.
			FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
				new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

			ApplicationData.ApplicationName = "yaTimer";

			_container = ContainerConfiguration.CreateContainer();

			_singleInstance = _container.GetObject<SingleInstanceManager>();
			// When Start returns false the process exits with code 2 before any license check or
			// UI runs; code 3 is used later for license or subscription refusals and 1 for
			// crashes.
			if (!_singleInstance.Start(ApplicationData.FilesLocation, true))
			{
				Shutdown(2);
				return;
			}

			// Keeps the application alive while the license dialogs and the splash open and close
			// before the main window exists; it is switched back to OnMainWindowClose once the
			// main window is assigned.
			ShutdownMode = ShutdownMode.OnExplicitShutdown;

			// The trial dialog is only shown in subscription mode 0; modes 2 and above are handled
			// by the subscription checks further down.
			if (ApplicationData.HasExpired && ApplicationData.SubscriptionMode == 0)
			{
				var items = new List<TaskDialogItem>
					{
						new TaskDialogItem()
							{
								Title = "Buy yaTimer Now",
								Description = "Go to the yaTimer web site and buy a license",
								Click =
									(s, i) =>
										{
											WebPageConnector.Open("http://go.vendor.example?CD3463F0");
											return false;
										}
							},
						new TaskDialogItem()
							{
								Title = "I Already Have an Activation Code",
								Description = "I bought a license and I need to activate my copy of yaTimer",
								Click = (s, i) =>
									{
										ApplicationData.RequestActivationCode(s);
										return !ApplicationData.HasExpired;
									}
							},
						new TaskDialogItem()
							{
								Title = "Exit yaTimer",
								Description = "Don't buy a license at this time and close yaTimer",
							}
					};
				if (ApplicationData.OneMoreTime)
				{
					// Inserted at index 0 so this option is listed first in the dialog.
					items.Insert(0, new TaskDialogItem()
							{
								Title = "Use yaTimer One More Time",
								Description = "Use yaTimer just one last time before buying a license",
								Click = (s, i) =>
									{
										ApplicationData.OneMoreTime = false;
										return true;
									}
							});
				}

				TaskDialog.ShowDialog(null, "yaTimer", null,
											"The yaTimer trial has expired",
											"Your trial period has expired, to continue to use yaTimer you must buy a license",
											"If you got this message by mistake, or you need more time to evaluate yaTimer, please e-mail support@vendor.example",
											items.ToArray());
				// Startup continues only if HasExpired now reads false, as after a successful
				// activation through RequestActivationCode; otherwise the app exits with code 3.
				if (ApplicationData.HasExpired)
				{
					Shutdown(3);
					return;
				}
			}

			if (ApplicationData.SubscriptionMode >= 3)
			{
				bool expired;
				bool provisional;
				DateTime expire;
				string description;

				// Re-queries the status after every dialog and leaves only when SubscriptionMode
				// drops below 3; a mode that stays 4 or 5 keeps showing its dialog until the user
				// fixes it or exits.
				while (true)
				{
					ApplicationData.UpdateSubscriptionStatusWithUI(out expired, out provisional, out expire, out description);

					if (ApplicationData.SubscriptionMode < 3)
						break;
					switch (ApplicationData.SubscriptionMode)
					{
						// Mode 4 (canceled) exits with code 3 unless activation cleared
						// HasExpired, in which case the loop queries the status again.
						case 4:
							TaskDialog.ShowDialog(null, "yaTimer", null,
														"Your yaTimer subscription was canceled",
														"To continue to use yaTimer you must buy a new subscription",
														"If you got this message by mistake please e-mail support@vendor.example",
														new TaskDialogItem
															{
																Title = "Buy yaTimer Now",
																Description = "Go to the yaTimer web site and buy a license",
																Click =
																	(s, i) =>
																	{
																		WebPageConnector.Open("http://go.vendor.example?CD3463F0");
																		return false;
																	}
															},
														new TaskDialogItem
															{
																Title = "I Already Have an Activation Code",
																Description = "I bought a license and I need to activate my copy of yaTimer",
																Click = (s, i) =>
																{
																	ApplicationData.RequestActivationCode(s);
																	return !ApplicationData.HasExpired;
																}
															},
														new TaskDialogItem
															{
																Title = "Exit yaTimer",
																Description = "Don't buy a license at this time and close yaTimer",
															});
							if (ApplicationData.HasExpired)
							{
								Shutdown(3);
								return;
							}
							break;
						case 5:
							var res =
								TaskDialog.ShowDialog(null, "yaTimer", null,
															"Can't verify your yaTimer subscription",
															"Please make sure you are connected to the internet and try again.",
															"If you got this message by mistake please e-mail support@vendor.example",
															new TaskDialogItem
															{
																Title = "Try Again",
																Description = "Validate my yaTimer subscription now",
															},
															new TaskDialogItem
															{
																Title = "Exit yaTimer",
																Description = "Close yaTimer",
																Tag = 1
															});
							// A dismissed dialog (null) or the Exit item (Tag 1) ends the app;
							// "Try Again" has no Tag, so e.g. res.Tag == null falls through and
							// the loop re-validates.
							if ((res == null) || ((res != null) && (res.Tag != null) && ((int) res.Tag == 1)))
							{
								Shutdown(3);
								return;
							}
							break;
						default:
							// do nothing
							break;
					}
				}
			}
			else if (ApplicationData.SubscriptionMode == 2)
			{
				// Mode 2 checks the subscription in the background without UI, re-checking every
				// hour and ending the thread, and clearing the field, as soon as a check reports
				// expired.
				_updateSubscriptionThread = new System.Threading.Thread(() =>
				{
					while (true)
					{
						bool expired;
						bool provisional;
						DateTime expire;
						string description;

						ApplicationData.UpdateSubscriptionStatusNoUI(out expired, out provisional, out expire, out description);

						if (expired)
						{
							_updateSubscriptionThread = null;
							return;
						}

						System.Threading.Thread.Sleep(TimeSpan.FromHours(1));
					}
				});
				_updateSubscriptionThread.Start();
			}

			ErrorLog.Version = ApplicationData.VersionName;
			ErrorLog.WriteToLog += ErrorLog_WriteToLog;
			// Both handlers are attached only after the license checks, so exceptions thrown
			// earlier are not routed through the crash report.
			Dispatcher.UnhandledException += Dispatcher_UnhandledException;

			// get Data
			{
				Splash splash = new Splash();
				splash.Show();

				data = _container.GetObject<Repository>();
				// The repository must be open before the main window is resolved from the
				// container.
				data.OpenOrCreatePrimary();

				// Loads every .ypi file next to the entry assembly and registers it with the
				// container; a file that fails to load or register is skipped silently so startup
				// goes on.
				foreach (var f in Directory.GetFiles(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "*.ypi"))
				{
					try
					{
						Assembly asm = Assembly.LoadFrom(f);
						_container.RegisterAssembly(asm);
					}
					catch
					{
					}
				}
				{
					// Closing the splash happens only after the main window is shown and set as
					// MainWindow, so the switch to OnMainWindowClose takes effect with a window
					// already in place.
					var mw = _container.GetObject<Window1>();
					mw.Show();
					this.MainWindow = mw;
					splash.Close();
					this.ShutdownMode = ShutdownMode.OnMainWindowClose;
				}

			}
		}

		private void ErrorLog_WriteToLog(string errorText)
		{
			// Appends to error.log in the files location, separating entries with blank lines and
			// a row of asterisks.
			using (StreamWriter writer = new StreamWriter(Path.Combine(ApplicationData.FilesLocation, "error.log"), true, Encoding.UTF8))
			{
				writer.WriteLine();
				writer.WriteLine();
				writer.WriteLine("***************************");
				writer.WriteLine();
				writer.WriteLine();
				writer.WriteLine(errorText);
			}

		}

		public static void ReportError(object errorDescription)
		{
			// The text returned by LogError is both shown in the report dialog and sent as the
			// data field.
			string text = ErrorLog.LogError(errorDescription, "CrushReport");

			var rep = new ReportError();
			rep.ErrorText = text;

			// Posts only when the user confirms the dialog; each value is URL-escaped, and any
			// network exception from HttpPost propagates to the caller.
			if (rep.ShowDialog() == true)
				HttpPost("http://www.vendor.example/ContactForm/Default.aspx", "ReturnTo=" + Uri.EscapeUriString("http://www.vendor.example") + "&Context=yaTimerBugReport&email=" + Uri.EscapeDataString(rep.EMail) + "&data=" + Uri.EscapeDataString(text));
		}

		void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			// The static flag blocks re-entry, so a second unhandled exception raised while the
			// report dialog is open returns without being marked handled.
			if (_reportingError)
				return;
			_reportingError = true;

			try
			{
				ReportError(e.Exception);

				e.Handled = true;
				Shutdown(1);
			}
			catch
			{
				// A report that fails still ends the program the same way; ReportError has logged
				// the error first.
				e.Handled = true;
				Shutdown(1);
			}
		}

		public static string HttpPost(string URI, string Parameters)
		{
			WebRequest req = WebRequest.Create(URI);
			req.ContentType = "application/x-www-form-urlencoded";
			req.Method = "POST";
			// ASCII is enough here because the callers pass already URL-escaped parameters;
			// ContentLength must be set before the request stream is opened.
			byte[] bytes = System.Text.Encoding.ASCII.GetBytes(Parameters);
			req.ContentLength = bytes.Length;
			using Stream os = req.GetRequestStream();
			os.Write(bytes, 0, bytes.Length);
			os.Close();

			using WebResponse resp = req.GetResponse();
			if (resp== null) return null;
			using StreamReader sr = new StreamReader(resp.GetResponseStream());
			// Returns the whole response body with surrounding whitespace trimmed.
			return sr.ReadToEnd().Trim();
		}

		private void App_Exit(object sender, ExitEventArgs e)
		{
			StopApp();
		}

		public void StopApp()
		{
			// All running tasks are stopped before the repository is closed; clearing data makes a
			// second StopApp call skip this block.
			if (data != null)
			{
				_container.GetObject<TaskUIController>().StopAll();
				data.Close();
				data = null;
			}

			// Also runs after an early Shutdown, such as the single-instance exit, because
			// _singleInstance is assigned before any of those exits.
			_singleInstance.Stop();
		}
	}
}
