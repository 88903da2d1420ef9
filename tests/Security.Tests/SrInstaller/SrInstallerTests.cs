/*
 * Runs the built installer exe and installutil.exe as child mono processes and checks what they
 * leave behind: files beside the exe, Mono's XML registry files and the installer's log under a
 * per-test temporary root. Every test first creates a StandIn, whose constructor points
 * STANDIN_DIR at a fresh folder. Run reads that variable and hands it to the child as registry
 * path and appdata, so the StandIn must exist before Run is called. Helpers seed the log policy,
 * copy the installer with its dependencies, and read back registry values and log text for ordered
 * assertions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Security.Tests.SrInstaller
{
    /// <summary>
    /// Runs the built SrInstaller.exe and installutil.exe (copied into the test output by the project references)
    /// under mono, with Mono's registry, %appdata% and the Windows folder in a temporary folder.
    /// </summary>
    public class SrInstallerTests
    {
        /// <summary>
        /// Test output folder; the installer, the agent exe compared against, and installutil.exe
        /// are all read from here.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Installer = Path.Combine(Bin, "SrInstaller.exe");

        [Fact]
        public void ExtractAgentToCurrentDir_WritesTheEmbeddedAgentBesideTheInstaller()
        {
            using var standIn = new StandIn();
            var app = CopyInstaller(standIn.Root);
            // A longer file left by an earlier attempt is overwritten whole.
            File.WriteAllBytes(Path.Combine(app, "HP_SureRun.exe"), new byte[100000]);

            // The working directory is the StandIn root while the exe sits in root/app, so the
            // next two asserts show the agent lands beside the exe and not in the working
            // directory.
            Run(standIn.Root, Path.Combine(app, "SrInstaller.exe"), "-ExtractAgentToCurrentDir");

            Assert.Equal(File.ReadAllBytes(Path.Combine(Bin, "HP_SureRun.exe")), File.ReadAllBytes(Path.Combine(app, "HP_SureRun.exe")));
            Assert.False(File.Exists(Path.Combine(standIn.Root, "HP_SureRun.exe")));
        }

        [Fact]
        public void ServiceMode_InstallsAndStartsTheAgent_AndLogsEachStep()
        {
            using var standIn = new StandIn();
            SetLogPolicy(standIn.Root, "int", "1");
            // The process runs from root/windows and the agent is expected under SysWow64;
            // creating SysWow64 here is what lets the write succeed, unlike the retry test.
            var windows = Directory.CreateDirectory(Path.Combine(standIn.Root, "windows", "SysWow64")).Parent!.FullName;
            var agent = Path.Combine(windows, "SysWow64", "HP_SureRun.exe");

            Run(windows, Installer, "");

            var service = RegistryValues(standIn.Root, "system/currentcontrolset/services/hpsurerun");
            Assert.Equal(agent, service["ImagePath"]);
            // Start type 2 is the Windows automatic-start value, against 3 for the installer
            // service in the installutil test.
            Assert.Equal("2", service["Start"]);
            // The agent's own log appears only once the started process runs, so it is polled for
            // rather than read right after Run returns.
            Assert.Contains("HPSureRun started", WaitForFile(Path.Combine(windows, "SysWow64", "HP_SureRun.log")));
            AssertInOrder(File.ReadAllText(LogPath(standIn.Root)), "ExceptionFirewalledCall ExtractAgentExe", "CopyResToFile 2",
                "ExtractAgentExe 4", "ExceptionFirewalledCall InstallHelper", "ExceptionFirewalledCall StartSrService", "StartSrService 2",
                "ExceptionFirewalledCall Stop", "OnStop");
        }

        [Fact]
        public void ServiceMode_WhenTheAgentCannotBeWritten_RetriesForTenSeconds_AndStillRunsEveryLaterStep()
        {
            using var standIn = new StandIn();
            SetLogPolicy(standIn.Root, "int", "1");
            // Only root/windows exists, without SysWow64, so every attempt to write the agent
            // fails.
            var windows = Directory.CreateDirectory(Path.Combine(standIn.Root, "windows")).FullName;

            var watch = Stopwatch.StartNew();
            Run(windows, Installer, "");

            // The lower bound shows the write was retried for about ten seconds rather than
            // abandoned at once.
            Assert.True(watch.Elapsed.TotalSeconds >= 10);
            var log = File.ReadAllText(LogPath(standIn.Root));
            // More than one failing restore line means the write was attempted repeatedly.
            Assert.True(log.Split('\n').Count(line => line.EndsWith("|RestoreAgentExe Exception")) > 1);
            AssertInOrder(log, "ExtractAgentExe 4", "ExceptionFirewalledCall InstallHelper", "|InstallHelper\n",
                "ExceptionFirewalledCall StartSrService", "Cannot open HPSureRun service", "ExceptionFirewalledCall Stop", "OnStop");
            // No LocalMachine/system folder in Mono's registry means no service entry was ever
            // written.
            Assert.False(Directory.Exists(Path.Combine(standIn.Root, "registry", "LocalMachine", "system")));
        }

        [Fact]
        public void Log_IsWrittenOnlyForADwordPolicyValue()
        {
            // Each tuple is registry type, value text and whether a log file is expected; a string
            // "true" must not enable logging while a DWORD 1 does, and each pass gets its own
            // fresh StandIn.
            foreach (var (type, value, enabled) in new[] { ("string", "true", false), ("int", "1", true) })
            {
                using var standIn = new StandIn();
                SetLogPolicy(standIn.Root, type, value);
                var app = CopyInstaller(standIn.Root);

                Run(standIn.Root, Path.Combine(app, "SrInstaller.exe"), "-ExtractAgentToCurrentDir");

                // Run creates the log folder itself, so only the file's presence tells whether
                // logging was on.
                Assert.Equal(enabled, File.Exists(LogPath(standIn.Root)));
            }
        }

        [Fact]
        public void InstallUtil_RegistersTheInstallerServiceAsProjectInstallerSetsIt()
        {
            using var standIn = new StandIn();

            Run(Bin, Path.Combine(Bin, "installutil.exe"), $"\"{Installer}\"");

            var service = RegistryValues(standIn.Root, "system/currentcontrolset/services/hpsrinstaller");
            Assert.Equal(Installer, service["ImagePath"]);
            Assert.Equal("Sure Run Installer Service", service["DisplayName"]);
            Assert.Equal("Installs Sure Run", service["Description"]);
            // Start 3 is the Windows demand-start value; ObjectName LocalSystem runs the service
            // under the local system account.
            Assert.Equal("3", service["Start"]);
            Assert.Equal("LocalSystem", service["ObjectName"]);
        }

        /// <summary>Copies SrInstaller.exe with what it needs to root/app and returns that folder.</summary>
        private static string CopyInstaller(string root)
        {
            var app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
            // Only these files are copied, so the agent exe is absent from app and must come from
            // the installer's embedded copy.
            foreach (var file in new[] { "SrInstaller.exe", "SrInstaller.exe.config", "libwin32standin.so", "System.ServiceProcess.dll", "System.Configuration.Install.dll" })
            {
                File.Copy(Path.Combine(Bin, file), Path.Combine(app, file));
            }
            return app;
        }

        private static string LogPath(string root) => Path.Combine(root, "appdata", "hpqlog", "SrInstaller.log");

        /// <summary>Runs mono on the exe in the folder, with the registry and %appdata% under root.</summary>
        private static void Run(string folder, string exe, string arguments)
        {
            // The root comes from the environment, not a parameter, so it is whichever StandIn is
            // currently active; folder only sets the working directory.
            var root = Environment.GetEnvironmentVariable("STANDIN_DIR")!;
            Directory.CreateDirectory(Path.Combine(root, "appdata", "hpqlog"));
            var start = new ProcessStartInfo("mono", $"\"{exe}\" {arguments}") { WorkingDirectory = folder, UseShellExecute = false };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            // MONO_IOMAP=all makes Mono ignore path case and backslashes, so Windows-style paths
            // resolve on a case-sensitive file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["appdata"] = Path.Combine(root, "appdata");
            using var process = Process.Start(start)!;
            // Waits at most 60 seconds; a hung child is killed so it does not outlive the test,
            // and the assert then fails naming the exe.
            var exited = process.WaitForExit(60000);
            if (!exited)
            {
                process.Kill();
            }
            Assert.True(exited, exe + " did not exit");
        }

        /// <summary>Writes SrInstallerLogEnabled into Mono's registry files under root.</summary>
        private static void SetLogPolicy(string root, string type, string value)
        {
            var key = Directory.CreateDirectory(Path.Combine(root, "registry", "LocalMachine", "software", "policies", "ixvevo", "ixvevo sure run"));
            File.WriteAllText(Path.Combine(key.FullName, "values.xml"),
                $"<values><value name=\"SrInstallerLogEnabled\" type=\"{type}\">{value}</value></values>");
        }

        /// <summary>The values of an HKLM key, read from Mono's registry files under root.</summary>
        private static Dictionary<string, string> RegistryValues(string root, string key) =>
            XDocument.Load(Path.Combine(root, "registry", "LocalMachine", key, "values.xml")).Root!.Elements("value")
                .ToDictionary(value => (string)value.Attribute("name")!, value => value.Value);

        private static string WaitForFile(string path)
        {
            // Polls every 100 ms up to 300 times, about 30 seconds; if the file never appears the
            // read below throws.
            for (var i = 0; i < 300 && !File.Exists(path); i++)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(100);
            return File.ReadAllText(path);
        }

        private static void AssertInOrder(string text, params string[] parts)
        {
            var at = 0;
            foreach (var part in parts)
            {
                // Searching from the last match means a fragment found only before an earlier one
                // fails: parts A, B on text "B A" finds A at 2, then no B from index 2.
                at = text.IndexOf(part, at, StringComparison.Ordinal);
                Assert.True(at >= 0, $"'{part}' missing or out of order in:\n{text}");
            }
        }
    }
}
