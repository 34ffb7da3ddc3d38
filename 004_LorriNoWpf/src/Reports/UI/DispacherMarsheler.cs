/*
 * Hands an object to another dispatcher thread by saving it as XAML on the calling thread and
 * loading a new copy there, which the queued operation then receives.
 */
using System;
using System.IO;
using System.Windows.Markup;
using System.Windows.Threading;

namespace LorriNo.Wpf.Reports.UI
{
    public class DispacherMarsheler
    {
        public static void SendObjectToThread<T>(Dispatcher targetThread, Action<T> operation, T objectToSend)
        {
            MemoryStream stream = new MemoryStream();
            XamlWriter.Save(objectToSend, stream);
            targetThread.BeginInvoke(DispatcherPriority.Normal, (VoidDelegate)delegate
            {
                // Saving leaves the stream position at the end, so it must be rewound before
                // loading.
                stream.Seek(0, SeekOrigin.Begin);
                var returned = (T)XamlReader.Load(stream);
                operation(returned);
            });
        }

        private delegate void VoidDelegate();
    }
}
