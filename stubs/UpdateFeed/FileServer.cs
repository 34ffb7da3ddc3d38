// Stand-in for the vendor's update host, for tests and local tries only: it serves the files of
// one folder over HTTP on http://localhost:8001/, the address the program's UseDebugUrls setting
// points the update feed (/updates/v1/updates-dbg.xml) and the update downloads at.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Stubs
{
    public class FileServer : IDisposable
    {
        private readonly string _folder;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;

        public FileServer(string folder)
        {
            _folder = folder;
            _listener.Prefixes.Add("http://localhost:8001/");
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// Answers each request with the file at the request's path, or 404 when there is none.
        /// </summary>
        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                string file = Path.Combine(_folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                if (File.Exists(file))
                {
                    byte[] content = File.ReadAllBytes(file);
                    context.Response.ContentLength64 = content.Length;
                    context.Response.OutputStream.Write(content, 0, content.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// Serves the folder given as the argument until Enter is pressed.
        /// </summary>
        public static void Main(string[] args)
        {
            using (new FileServer(args[0]))
            {
                Console.WriteLine("Serving " + args[0] + " on http://localhost:8001/ - press Enter to stop");
                Console.ReadLine();
            }
        }
    }
}
