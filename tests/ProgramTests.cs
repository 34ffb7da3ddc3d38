/*
 * Tests program-level parts: the licensing and settings of ApplicationData in their registry and
 * portable forms, the portable starter, text round-trips of saved configurations, and property
 * validators. ApplicationData depends on the entry assembly, so those scenarios run through
 * EntryHost, in a fresh application domain for each test. Each scenario uses a new random
 * application name, so it sees no settings from earlier runs. Each test instance also gets its own
 * temporary folder, which is deleted on dispose. The other tests call their types directly.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using LorriNo.Core;
using Microsoft.CSharp;
using MultiTimer;
using MultiTimer.Reports;
using MultiTimer.Validators;
using Xunit;

// One test at a time: under Mono, the scenarios' application domains, made and unloaded while
// other tests ran, have crashed the test host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// ApplicationData finds its files and its portable configuration beside the program's entry
    /// assembly; the test host has none, so each scenario (a static method that isn't public)
    /// runs in an application domain whose entry assembly is a small host that calls it. A
    /// scenario's failure comes back as the test's failure, with its message.
    /// </summary>
    public static class EntryHost
    {
        /// <summary>
        /// Compiled into Host.exe. It finds the scenario from the type's assembly-qualified name
        /// and the method name, calls it with the folder and returns 0. When the scenario throws,
        /// it stores the inner exception's text as domain data named failure and returns 1.
        /// </summary>
        const string Source = @"public static class Host { public static int Main(string[] args) {
            try { System.Type.GetType(args[0]).GetMethod(args[1], System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .Invoke(null, new object[] { args[2] }); return 0; }
            catch (System.Reflection.TargetInvocationException e) { System.AppDomain.CurrentDomain.SetData(""failure"", e.InnerException.ToString()); return 1; } } }";

        public static void Run(Type type, string scenario, string folder)
        {
            string host = Path.Combine(folder, "Host.exe");
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = host }, Source);
            Assert.False(result.Errors.HasErrors);
            // The new domain uses the test's base directory, so the test and program assemblies
            // load from there while Host.exe becomes the entry assembly.
            AppDomain domain = AppDomain.CreateDomain(scenario, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                // A non-zero exit code means the scenario threw, and the stored text becomes the
                // test's failure message.
                if (domain.ExecuteAssembly(host, new[] { type.AssemblyQualifiedName, scenario, folder }) != 0)
                    Assert.Fail((string)domain.GetData("failure"));
            }
            finally
            {
                // Unloading in finally keeps a failing scenario from leaving its domain behind.
                AppDomain.Unload(domain);
            }
        }
    }

    public class ProgramTests : IDisposable
    {
        readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public ProgramTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        static string NewAppName()
        {
            // A new name for each scenario gives it settings that no earlier run wrote.
            return "yaTimerTest" + Guid.NewGuid().ToString("N");
        }

        [Fact]
        public void AFreshInstallWithoutTheInstallersIdIsAnExpiredTrial()
        {
            EntryHost.Run(typeof(ProgramTests), nameof(FreshInstall), _folder);
        }

        /// <summary>
        /// With no installer id stored, a fresh name counts as a trial that has already expired;
        /// neither a malformed code nor null activates it, and preparing a portable copy in the
        /// folder is refused.
        /// </summary>
        static void FreshInstall(string folder)
        {
            ApplicationData.ApplicationName = NewAppName();

            Assert.True(ApplicationData.IsTrial);
            Assert.True(ApplicationData.HasExpired);
            Assert.False(ApplicationData.ActivateNewCode("not-a-code"));
            Assert.False(ApplicationData.ActivateNewCode(null));
            Assert.True(ApplicationData.HasExpired);
            Assert.False(ApplicationData.PrepeareExternal(folder));
        }

        [Fact]
        public void SettingsPersistInTheRegistry()
        {
            EntryHost.Run(typeof(ProgramTests), nameof(RegistrySettings), _folder);
        }

        static void RegistrySettings(string folder)
        {
            string name = NewAppName();
            ApplicationData.ApplicationName = name;
            Assert.False(ApplicationData.IsExternal);
            ApplicationData.CloseAction = CloseAndMinimizeAction.TrayIcon;
            ApplicationData.AskForCommentOn = 2;

            // Assigning the same name again is how the scenario makes the values be read back,
            // here from the registry.
            ApplicationData.ApplicationName = name;

            Assert.Equal(CloseAndMinimizeAction.TrayIcon, ApplicationData.CloseAction);
            // Setting AskForCommentOn to 2 is expected to read back as AskForCommentOnStop being
            // true.
            Assert.True(ApplicationData.AskForCommentOnStop);
            // Removes the scenario's registry key, so the run leaves no settings behind.
            Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\LorriNo", true).DeleteSubKeyTree(name);
        }

        [Fact]
        public void APortableCopyKeepsItsSettingsInItsXmlFile()
        {
            EntryHost.Run(typeof(ProgramTests), nameof(PortableSettings), _folder);
        }

        static void PortableSettings(string folder)
        {
            string name = NewAppName();
            string file = Path.Combine(folder, name + ".external");
            // A file named after the application with the .external extension, holding a root
            // element of that name, makes IsExternal true and makes its folder the FilesLocation.
            File.WriteAllText(file, "<" + name + "><key /></" + name + ">");

            ApplicationData.ApplicationName = name;
            ApplicationData.CloseAction = CloseAndMinimizeAction.Minimize;
            // The ampersand and angle brackets check that the value survives XML escaping in the
            // file.
            ApplicationData.LastReport = "Time & <Costs>";

            Assert.True(ApplicationData.IsExternal);
            Assert.Equal(folder, ApplicationData.FilesLocation);
            Assert.Contains("<CloseAction>Minimize</CloseAction>", File.ReadAllText(file));
            // An invented code is refused for a portable copy as well.
            Assert.False(ApplicationData.ActivateNewCode("ABCDE-ABCDE-ABCDE-ABCDE-ABCDE"));
            ApplicationData.ApplicationName = name;
            Assert.Equal(CloseAndMinimizeAction.Minimize, ApplicationData.CloseAction);
            Assert.Equal("Time & <Costs>", ApplicationData.LastReport);
        }

        [Fact]
        public void APortableCopysStarterRunsYaTimerDllAsTheEntryAssembly()
        {
            // The compiled program exits with 7 only when its entry assembly is named yaTimer and
            // its first argument is -x, so an exit code of 7 shows that the starter ran
            // yaTimer.dll as the entry assembly and passed the arguments on.
            const string program = @"class Program { static int Main(string[] args) {
                return System.Reflection.Assembly.GetEntryAssembly().GetName().Name == ""yaTimer"" && args[0] == ""-x"" ? 7 : 1; } }";
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(_folder, "yaTimer.dll") }, program);
            Assert.False(result.Errors.HasErrors);
            string starter = Path.Combine(_folder, "yaTimer.exe");
            // The starter is copied beside the compiled yaTimer.dll as yaTimer.exe, the layout of
            // a portable copy.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "yaTimerExternalStarter.exe"), starter);

            // Runs under mono as a separate process; the wait below gives it 30 seconds.
            var process = Process.Start(new ProcessStartInfo("mono", "\"" + starter + "\" -x") { UseShellExecute = false });

            Assert.True(process.WaitForExit(30000));
            Assert.Equal(7, process.ExitCode);
        }

        [Fact]
        public void SavedSettingsSurviveTheirTextForm()
        {
            var settings = new CustomReportSettings("Page $:Report.CurrentPageNumber;", "a|b", "^p^", "", "bottom", "", "Title", "$ReportName",
                "logo.png", 96, 48, true, false, true, true, 2, 1, true, true, 1, 15, 2.5);

            // Printing the parsed settings must give the same text again, and values that contain
            // | or ^ must come back unchanged.
            var text = settings.ToInvariantString();
            var parsed = CustomReportSettings.Parse(text);

            Assert.Equal(text, parsed.ToInvariantString());
            Assert.Equal("a|b", parsed.TopCenterText);
            Assert.Equal("^p^", parsed.TopRightText);
            Assert.Equal(2.5, parsed.IgnoreUnderMinutes);
            // Text with too few fields for the version it gives is rejected with a
            // FormatException.
            Assert.Throws<FormatException>(() => CustomReportSettings.Parse("4;too|few"));
        }

        /// <summary>
        /// Version 2.0 of this configuration; the text form starts with the version number and then
        /// the fields, as in "2;now".
        /// </summary>
        [ConfigurationVersion(2, 0)]
        class Retiring : SavedConfiguration
        {
            [ConfigurationProperty(0)] public string Name { get; set; }
            /// <summary>
            /// Old is read only from versions 0 to 1, so version-2 text leaves it out, while
            /// version-0 text still fills it: "0;a|then" gives Name "a" and Old "then".
            /// </summary>
            [ConfigurationProperty(1, 0, 1)] public string Old { get; set; }
            public static Retiring Parse(string str) { return Parse<Retiring>(str); }
        }

        [Fact]
        public void ARetiredSettingIsReadOnlyFromTheVersionsThatHeldIt()
        {
            Assert.Equal("2;now", new Retiring { Name = "now", Old = "gone" }.ToInvariantString());
            Assert.Equal("now", Retiring.Parse("2;now").Name);
            Assert.Equal("then", Retiring.Parse("0;a|then").Old);
        }

        class Edited
        {
            /// <summary>
            /// Each attribute adds a validator; GetValidator returns a function that yields null
            /// for a valid value and an error message otherwise.
            /// </summary>
            [DurationText] public string Duration { get; set; }
            [TimeOfDayText(AllowNull = true)] public string Start { get; set; }
            [FileName(AllowEmpty = true)] public string Sound { get; set; }
        }

        [Fact]
        public void TheValidatorsOfAPropertyReportItsErrors()
        {
            var duration = PropertyValidation.GetValidator(typeof(Edited).GetProperty("Duration"));
            var start = PropertyValidation.GetValidator(typeof(Edited).GetProperty("Start"));
            var sound = PropertyValidation.GetValidator(typeof(Edited).GetProperty("Sound"));

            Assert.Null(duration(null, "1:30:00"));
            Assert.NotNull(duration(null, "soon"));
            // AllowNull lets an empty start time pass, while "25:99" is rejected.
            Assert.Null(start(null, ""));
            Assert.NotNull(start(null, "25:99"));
            // AllowEmpty lets an empty file name pass; a path to a file that doesn't exist gives
            // the message "File does not exist".
            Assert.Null(sound(null, ""));
            Assert.Equal("File does not exist", sound(null, "/no/such/file.wav"));
        }
    }
}
