/*
 * Builds a multi-line error report with the timestamp, error type, source, static Version, OS and
 * runtime versions and the error's full text, passes it to WriteToLog subscribers, and returns it.
 */
using System;
using System.Globalization;
using System.Text;

namespace CyvaRio.Utils
{
    public class ErrorLog
    {
        public static string Version = "";
        private static object _lock = new object();
        public static event Action<string> WriteToLog;

		public static string LogError(object error, string source)
		{
			StringBuilder sb = new StringBuilder();

			sb.AppendLine("TimeStamp: " + DateTime.Now.ToString(CultureInfo.InvariantCulture));
			
			// A null error throws NullReferenceException here, so nothing reaches subscribers.
			sb.AppendLine("Exception: " + error.GetType().FullName);
			sb.AppendLine("Source: " + source);
			sb.AppendLine("Version: " + Version); 
			sb.AppendLine("Windows Version: " + Environment.OSVersion.VersionString); 
			sb.AppendLine("Framework Version: " + Environment.Version.ToString());
			sb.AppendLine(error.ToString());
			string res = sb.ToString();

			OnWriteToLog(res);
			return res;
		}

        private static void OnWriteToLog(string text)
        {
            // The local copy keeps an unsubscribe between the check and the call from nulling the
            // delegate, and the lock stops concurrent reports from interleaving in handlers.
            Action<string> a = WriteToLog;
            if (a != null)
            {
                lock (_lock)
                    a(text);
            }
        }
    }
}
