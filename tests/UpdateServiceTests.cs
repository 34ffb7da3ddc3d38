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
                props["port"] = 0;
                props["typeFilterLevel"] = TypeFilterLevel.Low;
                props["name"] = Guid.NewGuid().ToString();
                props["bindTo"] = "127.0.0.1";
                ChannelServices.RegisterChannel(new TcpChannel(props, new BinaryClientFormatterSinkProvider(), new BinaryServerFormatterSinkProvider()), false);
                Client = (ServiceInterface)RemotingServices.Connect(typeof(ServiceInterface), "tcp://localhost:12431/AltaLix1");
            }
        }

        const string UpdateSource = @"class Update { static int Main() {
            System.IO.File.WriteAllText(System.Environment.GetEnvironmentVariable(""UPDATE_TEST_MARKER""), ""ran"");
            return System.IO.File.Exists(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, ""fail"")) ? 1 : 0; } }";

        readonly ServiceInterface _service;
        readonly string _work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly string _marker;

        public UpdateServiceTests(RunningService running)
        {
            _service = running.Client;
            _marker = Path.Combine(_work, "marker");
            Directory.CreateDirectory(Path.Combine(_work, "package"));
            Environment.SetEnvironmentVariable("UPDATE_TEST_MARKER", _marker);
        }

        public void Dispose()
        {
            Directory.Delete(_work, true);
        }

        string MakePackage(bool failing)
        {
            string package = Path.Combine(_work, "package");
            var options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(package, "Update.exe") };
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(options, UpdateSource);
            Assert.False(result.Errors.HasErrors);
            if (failing) File.WriteAllText(Path.Combine(package, "fail"), "");
            string zip = Path.Combine(_work, "update.zip");
            new FastZip().CreateZip(zip, package, false, null);
            return zip;
        }

        static byte[] Sign(byte[] data)
        {
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-signing.private.xml")));
            return rsa.SignData(data, new SHA1CryptoServiceProvider());
        }

        [Fact]
        public void InstallsASignedPackageByRunningItsUpdate()
        {
            string zip = MakePackage(false);

            _service.InstallUpdates(zip, Sign(File.ReadAllBytes(zip)), 1, "yaTimer.exe");

            Assert.Equal("ran", File.ReadAllText(_marker));
            Assert.False(File.Exists(zip));
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "AltaLix")));
        }

        [Fact]
        public void RefusesAPackageWhoseSignatureDoesNotMatch()
        {
            string zip = MakePackage(false);

            var ex = Assert.ThrowsAny<Exception>(() => _service.InstallUpdates(zip, Sign(new byte[] { 1, 2, 3 }), 1, "yaTimer.exe"));

            Assert.Contains("corrupt", ex.Message);
            Assert.False(File.Exists(_marker));
            Assert.True(File.Exists(zip));
        }

        [Fact]
        public void FailsWhenTheUpdateExitsWithAnError()
        {
            string zip = MakePackage(true);

            var ex = Assert.ThrowsAny<Exception>(() => _service.InstallUpdates(zip, Sign(File.ReadAllBytes(zip)), 1, "yaTimer.exe"));

            Assert.Equal("Update failed", ex.Message);
            Assert.Equal("ran", File.ReadAllText(_marker));
        }
    }
}
