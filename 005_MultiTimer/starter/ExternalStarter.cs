using System;
using System.IO;

namespace MultiTimer
{
    /// <summary>
    /// A portable copy's yaTimer.exe: runs the program, copied beside it as yaTimer.dll, with the
    /// same arguments, in an application domain of its own, where yaTimer.dll is the entry
    /// assembly that WPF and the program's settings go by.
    /// </summary>
    static class ExternalStarter
    {
        [STAThread]
        static int Main(string[] args)
        {
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory };
            AppDomain program = AppDomain.CreateDomain("yaTimer", null, setup);
            return program.ExecuteAssembly(Path.Combine(setup.ApplicationBase, "yaTimer.dll"), args);
        }
    }
}
