using System;
using System.IO;

namespace MultiTimer
{
    /// <summary>
    /// A portable copy's yaTimer.exe: runs the program, copied beside it as yaTimer.dll, with the
    /// same arguments.
    /// </summary>
    static class ExternalStarter
    {
        [STAThread]
        static int Main(string[] args)
        {
            return AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "yaTimer.dll"), args);
        }
    }
}
