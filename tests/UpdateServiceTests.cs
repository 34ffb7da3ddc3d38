/*
 * Tests the update service and the program's update client against real signed packages. A class
 * fixture starts the service in-process once and reaches it through a .NET Remoting TCP proxy.
 * Each test gets its own temp work directory and points UPDATE_TEST_MARKER at a marker file inside
 * it. Packages are zips holding an Update.exe compiled from UpdateSource, signed with an RSA key
 * read from the output folder. The tests check that a matching signature installs and cleans up,
 * that a wrong one is refused before anything runs, and that a failing update is reported after it
 * ran.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Security.Cryptography;
using AltaLix.v1;
using MultiTimer;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.CSharp;
using Xunit;

namespace Tests
{
    public class UpdateServiceTests : IClassFixture<UpdateServiceTests.RunningService>, IDisposable
    {
        /// <summary>Starts the service once per run and connects to it as UpdateClient does.</summary>
        public class RunningService
        {
            public readonly ServiceInterface Client;

            public RunningService()
            {
                new AltaLixLib.Service().Start();
                IDictionary props = new Dictionary<string, object>();
                // Port 0 lets the system choose a free port for this client-side channel. The
                // random name keeps it from clashing with any other registered channel, and bindTo
                // keeps it on loopback.
                props["port"] = 0;
                props["typeFilterLevel"] = TypeFilterLevel.Low;
                props["name"] = Guid.NewGuid().ToString();
                props["bindTo"] = "127.0.0.1";
                ChannelServices.RegisterChannel(new TcpChannel(props, new BinaryClientFormatterSinkProvider(), new BinaryServerFormatterSinkProvider()), false);
                // Connect only builds a proxy to the fixed URI. The service is first contacted
                // when a test calls a method.
                Client = (ServiceInterface)RemotingServices.Connect(typeof(ServiceInterface), "tcp://localhost:12431/AltaLix1");
            }
        }

        /// <summary>
        /// Update.exe learns the marker path only from the environment variable, and exits with 1
        /// when a "fail" file lies in its own directory.
        /// </summary>
        const string UpdateSource = @"class Update { static int Main() {
            System.IO.File.WriteAllText(System.Environment.GetEnvironmentVariable(""UPDATE_TEST_MARKER""), ""ran"");
            return System.IO.File.Exists(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, ""fail"")) ? 1 : 0; } }";

        readonly ServiceInterface _service;
        /// <summary>
        /// A new Guid-named directory for each test instance. Dispose removes it with everything
        /// inside.
        /// </summary>
        readonly string _work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly string _marker;

        public UpdateServiceTests(RunningService running)
        {
            _service = running.Client;
            _marker = Path.Combine(_work, "marker");
            Directory.CreateDirectory(_work);
            // Set before any install so a running Update.exe can find the marker.
            Environment.SetEnvironmentVariable("UPDATE_TEST_MARKER", _marker);
        }

        public void Dispose()
        {
            Directory.Delete(_work, true);
        }

        static string MakePackage(string work, bool failing)
        {
            string package = Path.Combine(work, "package");
            Directory.CreateDirectory(package);
            var options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(package, "Update.exe") };
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(options, UpdateSource);
            // A compile error fails the test instead of yielding a package with no executable.
            Assert.False(result.Errors.HasErrors);
            if (failing) File.WriteAllText(Path.Combine(package, "fail"), "");
            string zip = Path.Combine(work, "update.zip");
            // Zips the contents of the package directory, without recursing, into work/update.zip.
            new FastZip().CreateZip(zip, package, false, null);
            return zip;
        }

        static byte[] Sign(byte[] data)
        {
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-signing.private.xml")));
            // Signs the whole file's bytes with SHA-1. The signature travels beside the zip path
            // rather than inside it.
            return rsa.SignData(data, new SHA1CryptoServiceProvider());
        }

        [Fact]
        public void InstallsASignedPackageByRunningItsUpdate()
        {
            string zip = MakePackage(_work, false);

            // The marker proves Update.exe ran. Afterwards both the zip and the AltaLix folder
            // under the temp path must be gone.
            _service.InstallUpdates(zip, Sign(File.ReadAllBytes(zip)), 1, "yaTimer.exe");

            Assert.Equal("ran", File.ReadAllText(_marker));
            Assert.False(File.Exists(zip));
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "AltaLix")));
        }

        [Fact]
        public void RefusesAPackageWhoseSignatureDoesNotMatch()
        {
            string zip = MakePackage(_work, false);

            // The signature covers other bytes, so it cannot match the zip: the service refuses
            // it, nothing runs, and the zip stays.
            var ex = Assert.ThrowsAny<Exception>(() => _service.InstallUpdates(zip, Sign(new byte[] { 1, 2, 3 }), 1, "yaTimer.exe"));

            Assert.Contains("corrupt", ex.Message);
            Assert.False(File.Exists(_marker));
            Assert.True(File.Exists(zip));
        }

        [Fact]
        public void FailsWhenTheUpdateExitsWithAnError()
        {
            string zip = MakePackage(_work, true);

            // The signature is valid, so Update.exe runs and writes the marker. Only its exit code
            // 1 turns into the "Update failed" error.
            var ex = Assert.ThrowsAny<Exception>(() => _service.InstallUpdates(zip, Sign(File.ReadAllBytes(zip)), 1, "yaTimer.exe"));

            Assert.Equal("Update failed", ex.Message);
            Assert.Equal("ran", File.ReadAllText(_marker));
        }
    
        [Fact]
        public void TheProgramFindsDownloadsAndInstallsAnUpdateFromItsFeed()
        {
            EntryHost.Run(typeof(UpdateServiceTests), nameof(UpdateFromFeed), _work);
            Assert.Equal("ran", File.ReadAllText(_marker));
        }

        /// <summary>
        /// Runs UpdateClient as UpdatesController does, against the update feed stand-in, with
        /// UseDebugUrls set in a portable configuration.
        /// </summary>
        static void UpdateFromFeed(string work)
        {
            // Turns on UseDebugUrls through a portable configuration file in the work directory.
            File.WriteAllText(Path.Combine(work, "yaTimer.external"), "<yaTimer><UseDebugUrls>true</UseDebugUrls></yaTimer>");
            ApplicationData.ApplicationName = "yaTimer";
            string site = Path.Combine(work, "site");
            Directory.CreateDirectory(Path.Combine(site, "updates", "v1"));
            string zip = MakePackage(work, false);
            File.Copy(zip, Path.Combine(site, "updates", "setup.zip"));
            byte[] signature = Sign(File.ReadAllBytes(zip));
            // UpdateClient is not public, so it is created by reflection with nonPublic set.
            var client = Activator.CreateInstance(typeof(ApplicationData).Assembly.GetType("MultiTimer.UpdateClient"), true);

            using (new Stubs.FileServer(site))
            {
                WriteFeed(site, "0.0.0.1", signature);
                Assert.Null(Call<object>(client, "CheckForUpdates"));

                // The feed now matches the running version but carries a signature over other
                // bytes. The download succeeds, installing returns false, and Update.exe never
                // runs.
                WriteFeed(site, ApplicationData.VersionForUpdate, Sign(new byte[] { 1 }));
                Assert.NotNull(Call<object>(client, "CheckForUpdates"));
                Assert.True(Call<bool?>(client, "DownloadUpdate").Value);
                Assert.False(Call<bool>(client, "InstallUpdates"));
                Assert.False(File.Exists(Environment.GetEnvironmentVariable("UPDATE_TEST_MARKER")));

                // With the package's real signature, the same three calls end in a successful
                // install.
                WriteFeed(site, ApplicationData.VersionForUpdate, signature);
                Assert.NotNull(Call<object>(client, "CheckForUpdates"));
                Assert.True(Call<bool?>(client, "DownloadUpdate").Value);
                Assert.True(Call<bool>(client, "InstallUpdates"));
            }
        }

        static void WriteFeed(string site, string fromVersion, byte[] signature)
        {
            // Only fromVersion and the Base64 signature in the security element vary between
            // calls.
            File.WriteAllText(Path.Combine(site, "updates", "v1", "updates-dbg.xml"),
                "<updates><update app='yaTimer' to-version='9.9' src='http://www.lorrino.com/updates/setup.zip' runtime='3.0' manual='false'>"
                + "<from version='" + fromVersion + "'/><description>New</description><security>" + Convert.ToBase64String(signature) + "</security></update></updates>");
        }

        /// <summary>
        /// Calls one of UpdateClient's asynchronous methods and waits for the result its callback
        /// gets (a download reports progress first, then the result).
        /// </summary>
        static T Call<T>(object client, string method)
        {
            // The client refuses a call until the thread of the one before has ended, which it
            // does only after that call's callback.
            var busy = client.GetType().GetField("_busy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Waits up to 30 seconds for the private _busy field to clear.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => !(bool)busy.GetValue(client), TimeSpan.FromSeconds(30)));
            var done = new System.Threading.ManualResetEvent(false);
            T result = default(T);
            var info = client.GetType().GetMethod(method);
            // The async method's first parameter is its callback, and that delegate's type decides
            // how the result arrives.
            Type callbackType = info.GetParameters()[0].ParameterType;
            // A two-parameter callback reports (percent, success) and is ignored until success is
            // non-null. Any other callback hands over the T result directly.
            Delegate handler = callbackType.GetMethod("Invoke").GetParameters().Length == 2
                ? (Delegate)new Action<double, bool?>((percent, success) => { if (success != null) { result = (T)(object)success; done.Set(); } })
                : new Action<T>(r => { result = r; done.Set(); });
            // CreateDelegate rebuilds the lambda as the exact callback type the method expects.
            info.Invoke(client, new object[] { Delegate.CreateDelegate(callbackType, handler.Target, handler.Method) });
            // Setting the event also orders the callback thread's write of result before the read
            // here.
            Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)));
            return result;
        }
    }
}
