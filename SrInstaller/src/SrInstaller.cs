/*
 * Runs as a Windows service that, once started, writes an agent executable embedded as an RCDATA
 * resource in its own assembly into the SysWow64 folder, registers it through the managed
 * installer helper, starts the agent service and then stops itself. ProjectInstaller registers
 * this service to run as LocalSystem. Each step goes through ExceptionFirewalledCall, so a failure
 * is logged and the next step still runs. Logging depends on a registry policy value that is read
 * once, when the type is initialized. Given -ExtractAgentToCurrentDir, the program skips the
 * service and only writes the agent next to the running executable.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SrInstaller
{
    /// <summary>
    /// RunInstaller(true) lets the installer tooling find this class; the two installers added
    /// below register the service to run under LocalSystem without credentials.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller SrProcessInstallerInstaller;
        private ServiceInstaller SrServiceInstallerInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SrProcessInstallerInstaller = new ServiceProcessInstaller();
            this.SrServiceInstallerInstaller = new ServiceInstaller();
            // 
            // SrProcessInstallerInstaller
            // 
            this.SrProcessInstallerInstaller.Account = ServiceAccount.LocalSystem;
            this.SrProcessInstallerInstaller.Password = null;
            this.SrProcessInstallerInstaller.Username = null;
            // 
            // SrServiceInstallerInstaller
            // 
            this.SrServiceInstallerInstaller.Description = "Installs Sure Run";
            this.SrServiceInstallerInstaller.DisplayName = "Sure Run Installer Service";
            this.SrServiceInstallerInstaller.ServiceName = "HpSrInstaller";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
                this.SrProcessInstallerInstaller,
                this.SrServiceInstallerInstaller});
        }
    }

    public class SrInstaller : ServiceBase
    {
        private static readonly string AgentExeName = "HP_SureRun.exe";
        /// <summary>
        /// Static initializers run in textual order, so AgentExeName must stay declared above this
        /// line; otherwise CreateAgentExePath would combine a null name.
        /// </summary>
        private static readonly string AgentExePath = CreateAgentExePath();
        private static readonly string AgentSrvName = "HPSureRun";
        
        private static string     _logPath = Environment.ExpandEnvironmentVariables(@"%appdata%\hpqlog\SrInstaller.log");
        /// <summary>
        /// This is read only once per process, so changing the registry value takes effect only
        /// after a restart.
        /// </summary>
        private static bool _loggingEnabled = LogIsEnabled();

        /// <summary>
        /// Stop() at the end of StartSureRun ends the service once the background work is finished.
        /// </summary>
        protected override void
        OnStart(string[] args)
        {
            // Task the work to avoid SCM timeouts
            Task.Run(() => StartSureRun());
        }

        /// <summary>
        /// The order matters: InstallHelper needs the file that extraction writes, and the agent
        /// service can only be started after it is installed. A failed step is logged but does not
        /// skip the steps after it.
        /// </summary>
        private void
        StartSureRun()
        {
            ExceptionFirewalledCall(() => this.ExtractAgentExe(), "ExtractAgentExe");
            ExceptionFirewalledCall(() => ManagedInstallerClass.InstallHelper(new[] {AgentExePath}), "InstallHelper");
            ExceptionFirewalledCall(() => StartSrService(), "StartSrService");
            ExceptionFirewalledCall(() => Stop(), "Stop");
        }

        /// <summary>
        /// The step name is logged before the step runs, and any exception with its whole inner
        /// chain is logged under that name and then swallowed.
        /// </summary>
        private void
        ExceptionFirewalledCall(Action action, string meth)
        {
            try
            {
                Log($"ExceptionFirewalledCall {meth}");
                action();
            }
            catch (Exception ex)
            {
                LogException(ex, meth);
            }
        }

        /// <summary>
        /// For example, with the Windows folder at C:\Windows this yields
        /// C:\Windows\SysWow64\HP_SureRun.exe.
        /// </summary>
        private static string
        CreateAgentExePath() => 
            Path.Combine(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "SysWow64"), AgentExeName);

        /// <summary>
        /// Loading as a datafile and image resource maps the assembly only for resource lookup,
        /// without running its code. The caller must free the handle.
        /// </summary>
        private IntPtr
        LoadOurselvesAsResourceLib()
        {
            return CAPI.LoadLibraryEx(GetType().Assembly.Location, IntPtr.Zero,
                CAPI.LoadLibraryFlags.LOAD_LIBRARY_AS_DATAFILE | CAPI.LoadLibraryFlags.LOAD_LIBRARY_AS_IMAGE_RESOURCE);
        }

        /// <summary>
        /// The error is printed in hex, so 0x57 shows as "lastErr=57h".
        /// </summary>
        private void
        ThrowLastErrOnFail(bool failed, string call)
        {
            if (failed)
            {
                int  lastErr = Marshal.GetLastWin32Error();
                throw new Exception($"{call} failed, lastErr={lastErr:X}h");
            }
        }

        /// <summary>
        /// Each step of FindResource, SizeofResource, LoadResource and LockResource is checked
        /// before the next one uses its result. FileMode.Create overwrites an existing file, and
        /// FileShare.None makes the open throw while another process holds the file, which lets
        /// ExtractAgentExe retry.
        /// </summary>
        private void
        CopyResToFile(IntPtr module, string destPath, int resId)
        {
            var src      = CAPI.FindResource(module, resId, CAPI.ResType.RCDATA);
            ThrowLastErrOnFail(src == IntPtr.Zero, "FindResource");
            uint size    = CAPI.SizeofResource(module, src);
            ThrowLastErrOnFail(size == 0, "SizeofResource");
            var hGlobal  = CAPI.LoadResource(module, src);
            ThrowLastErrOnFail(hGlobal == IntPtr.Zero, "LoadResource");
            var srcBytes = CAPI.LockResource(hGlobal);
            ThrowLastErrOnFail(srcBytes == IntPtr.Zero, "LockResource");
            Log($"CopyResToFile 1 {srcBytes:X}h");
            using (var file = File.Open(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[size];
                Marshal.Copy(srcBytes, buf, 0, (int)size);
                file.Write(buf, 0, (int)size);
            }
            Log("CopyResToFile 2");
        }

        // Logging is enabled by the REG_DWORD SrInstallerLogEnabled set to 1 under the policy key below.
        // The log then goes to the %APPDATA% folder of the SYSTEM account (hpqlog\SrInstaller.log).
        // If the value does not exist, or is 0, logging stays disabled.
        private static bool
        LogIsEnabled()
        {
            // Any failure, including a missing policy key (OpenSubKey then returns null), lands in
            // the empty catch and leaves logging off.
            var logIsEnabled = false;
            try
            {
                const string regBase = @"SOFTWARE\Policies\IXVEVO\IXVEVO Sure Run\";
                var regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                var hpssrBaseKey = regKey.OpenSubKey(regBase);

                var logValueName     = "SrInstallerLogEnabled";
                var logValue         = hpssrBaseKey.GetValue(logValueName);
                // Only an int value counts, and any nonzero value enables logging, so 2 works like
                // 1.
                logIsEnabled         = logValue != null && logValue is int && Convert.ToBoolean((int)logValue);
            }
            catch (Exception) { }

            return logIsEnabled;
        }


        /// <summary>
        /// This works together with RecursivelyAppendInnerExceptions. The top exception is headed
        /// by friendlyMessage and each inner one by its depth. For one inner exception the output
        /// is the friendly header, message and stack, then "Inner Exception level 1:" with its
        /// message and stack, and level ends at 2.
        /// </summary>
        private static void 
        AppendExceptionDetails(ref StringBuilder sb, Exception ex, ref int level, string friendlyMessage = null)
        {
            sb.AppendLine(level == 0 ? friendlyMessage : $@"Inner Exception level {level}:");
            sb.AppendLine(ex.Message);
            sb.AppendLine(ex.StackTrace);
            level += 1;
            RecursivelyAppendInnerExceptions(sb, ex, ref level);
        }

        private static void 
        RecursivelyAppendInnerExceptions(StringBuilder sb, Exception ex, ref int level)
        {
            Exception next = ex.InnerException;
            if (next != null)
            {
                AppendExceptionDetails(ref sb, next, ref level, null);
            }
        }


        public static void
        LogException(Exception ex, string friendlyMessage = "SrInstaller Exception")
        {
            var sb    = new StringBuilder();
            var level = 0;
            AppendExceptionDetails(ref sb, ex, ref level, friendlyMessage);
            Log(sb.ToString());
        }

        /// <summary>
        /// The hpqlog folder must already exist, because File.AppendAllText creates the file but
        /// not missing directories.
        /// </summary>
        public static void
        Log(string logText)
        {
            if (_loggingEnabled)
            {
                const string format = "yyyy/MM/dd HH:mm:ss.fff";
                DateTime     now    = DateTime.Now;
                string       txt    = now.ToString(format) + @"|0000|" + "Verbose".PadRight(11) + @"|Unknown |" + logText;
                File.AppendAllText(_logPath, txt + "\n");
            }
        }

        /// <summary>
        /// useAssemblyLoc selects the folder of the running executable and is used only by the
        /// command-line extract mode.
        /// </summary>
        private string
        GetPathToExtractTo(bool useAssemblyLoc = false)
        {
            string agentExePathToUse = String.Empty;

            if (useAssemblyLoc)
            {
                agentExePathToUse = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), AgentExeName);
            }
            else
            {
                agentExePathToUse = AgentExePath;
            }

            return agentExePathToUse;
        }

        private void
        RestoreAgentExeFromOurResource(bool extractOnly = false)
        {
            // The resource ID under which the agent executable is embedded.
            const int IDR_AGENT = 100;
            var       meth      = nameof(RestoreAgentExeFromOurResource);

            Log(meth + " 1");
            var module = LoadOurselvesAsResourceLib();
            Log($"{meth} 2, module={module:X}");
            try
            {
                CopyResToFile(module, GetPathToExtractTo(extractOnly), IDR_AGENT);
                Log(meth + " 3");
            }
            finally
            {
                // This runs in finally, so the module handle is released even when the copy
                // throws.
                CAPI.FreeLibrary(module);
            }
        }

        /// <summary>
        /// This retries the extraction until it succeeds or about 10 seconds have passed since the
        /// start. A continue in a do-while jumps to the time check. When time runs out the loop
        /// ends without throwing, so the service steps after it still run. In service mode each
        /// pass resets the start type and sleeps 500 ms, so a file that stays locked gets roughly
        /// 20 attempts. Extract-only mode retries without pausing.
        /// </summary>
        internal void
        ExtractAgentExe(bool extractOnly = false)
        {
            var sw   = new Stopwatch();
            sw.Start();

            var meth = "ExtractAgentExe";
            do
            {
                if (!extractOnly)
                {
                    ExceptionFirewalledCall(() => SetSrStartTypeToAuto(), "SetSrStartTypeToAuto");
                }

                try
                {
                    Log(meth + " 1");
                    if (!extractOnly)
                    {
                        Thread.Sleep(500);
                    }
                    RestoreAgentExeFromOurResource(extractOnly);
                    Log(meth + " 2");
                }
                catch (Exception ex)
                {
                    LogException(ex, "RestoreAgentExe Exception");
                    Log($"{meth} 3 elapsed = {sw.Elapsed.TotalSeconds}s");
                    continue; // 10 sec timeout
                }
                break;
            } while (sw.Elapsed.TotalSeconds < 10);

            Log(meth + " 4");
        }

        private void 
        SetSrStartTypeToAuto()
        {
            // In the registry Start value, 2 means automatic start.
            const int SERVICE_AUTO_START = 2;
            var       meth               = "SetSureRunStartTypeToAuto";

            Log(meth + " 1");
            var name = "SYSTEM\\CurrentControlSet\\Services\\" + AgentSrvName;
            using var regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // If the service key does not exist, subKey is null and SetValue throws;
            // ExceptionFirewalledCall logs that.
            using var subKey = regKey.OpenSubKey(name, true);
            Log(meth + " 2");
            subKey.SetValue("Start", SERVICE_AUTO_START);
            Log(meth + " 3");
        }

        private void
        StartSrService()
        {
            // ServiceController.Start throws InvalidOperationException if the service is missing
            // or already running; the caller's firewall logs it.
            using (ServiceController ctrl = new ServiceController(AgentSrvName))
            {
                Log(nameof(StartSrService) + " 1");
                ctrl.Start();
                Log(nameof(StartSrService) + " 2");
            }
        }


        protected override void
        OnStop()
        {
            Log(nameof(OnStop));
        }
    }

    static class Program
    {
        static void
        Main(string[] args)
        {
            try
            {
                // Only when the command line asks for no special action does the process run as a
                // service; any exception is logged instead of crashing.
                if (!CheckCmdLine(args))
                {
                    ServiceBase.Run(new SrInstaller());
                }
            }
            catch (Exception ex) { SrInstaller.LogException(ex, "Main()"); }
        }

        private static bool
        CheckCmdLine(string[] args)
        {
            bool didWork = false;

            if (args.Length > 0)
            {
                // Only the first argument is checked, with an exact, case-sensitive match;
                // anything else falls through to service mode.
                if (args[0] == "-ExtractAgentToCurrentDir")
                {
                    var si = new SrInstaller();
                    si.ExtractAgentExe(extractOnly: true);
                    didWork = true;
                }
            }

            return didWork;
        }
    }
}
