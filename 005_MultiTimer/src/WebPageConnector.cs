/*
 * Holds the application's web links and opens them with the system's default handler.
 */
using System.Diagnostics;

namespace MultiTimer
{
    internal class WebPageConnector
    {
        public const string ContactPage = "http://go.lorrino.com?913AC448";   
        public const string BuyNowPage = "http://go.lorrino.com?CD3463F0";
        public const string QuickStartPage = "http://go.lorrino.com?0D547689";
        public const string UpgradePage = "http://go.lorrino.com?1449DD47";
        public const string HelpPage = "http://go.lorrino.com?4DD6433A";
        public const string HelpCustomizeReportsPage = "http://go.lorrino.com?51B1C304";
        public const string HelpCopyPortablePage = "http://go.lorrino.com?0BEBE7B9";
        public const string GetPluginsPage = "http://go.lorrino.com?EF0F363D";
        public const string yaTimerCentralPage = "http://go.lorrino.com?1EBD177E";

        /// <summary>
        /// Process.Start with a URL hands it to the shell. Every exception is swallowed, so a
        /// missing browser or a bad link leaves the caller unaffected and shows no error.
        /// </summary>
        public static void Open(string url)
        {
            try
            {

                Process.Start(url);
            }
            catch
            {
                // just don't
            }
        }
    }
}
