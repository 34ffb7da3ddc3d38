using System;
using System.Collections.Generic;
using AltaLix.v1;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;

namespace AltaLixLib
{
  public class Service
  {
    public void Start()
    {
      // The handler is attached before the channel and service type are registered, so it is in
      // place before remote callers can reach the singleton.
      ServiceInterface.InstallUpdatesEvent += new ServiceInterface.InstallUpdatesMethod(ServiceInterface_InstallUpdatesEvent);

      IDictionary<string, object> properties = new Dictionary<string, object>();
      properties.Add("port", 12431);
      // The Low filter level limits which types the binary formatter will deserialize from
      // callers.
      properties.Add("typeFilterLevel", System.Runtime.Serialization.Formatters.TypeFilterLevel.Low);
      properties.Add("bindTo", "127.0.0.1");

      System.Runtime.Remoting.Channels.Tcp.TcpChannel tcpChannel = new System.Runtime.Remoting.Channels.Tcp.TcpChannel((System.Collections.IDictionary)properties, null, new System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider());
      System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(tcpChannel, false);
      System.Runtime.Remoting.RemotingConfiguration.RegisterWellKnownServiceType(typeof(ServiceInterface), "AltaLix1", System.Runtime.Remoting.WellKnownObjectMode.Singleton);
    }

    void ServiceInterface_InstallUpdatesEvent(string localFile, byte[] sig, int processId, string callerLocation)
    {
      using RSACryptoServiceProvider rcsp = new RSACryptoServiceProvider();

      using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AltaLixLib.key.public"))
      {
        using (StreamReader sr = new StreamReader(stream))
        {
          rcsp.FromXmlString(sr.ReadToEnd());
        }
      }

      RSAPKCS1SignatureDeformatter rsaDeFormatter = new RSAPKCS1SignatureDeformatter(rcsp);
      rsaDeFormatter.SetHashAlgorithm("sha1");

      using SHA1Managed sha = new SHA1Managed();

      // The checked bytes are the ones extracted, so the file can't be swapped in between.
      byte[] package = File.ReadAllBytes(localFile);
      if (!rsaDeFormatter.VerifySignature(sha.ComputeHash(package), sig))
        ThrowBadSig();

      string tempdir = Path.Combine(Path.GetTempPath(), "AltaLix");

      // Clearing the old folder first keeps files from an earlier package out of this extraction.
      if (Directory.Exists(tempdir))
        Directory.Delete(tempdir, true);

      Directory.CreateDirectory(tempdir);
      FastZip fz = new FastZip();
      fz.ExtractZip(new MemoryStream(package), tempdir, FastZip.Overwrite.Always, null, null, null, false, true);

      using Process process = Process.Start(Path.Combine(tempdir, "Update.exe"));
      process.WaitForExit();

      if (process.ExitCode != 0)
        throw new Exception("Update failed");

      Directory.Delete(tempdir, true);
      File.Delete(localFile);
    }

    private void ThrowBadSig()
    {
      throw new Exception("The update file is corrupt.");
    }
  }
}
