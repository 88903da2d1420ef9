// Stand-in for the Windows Service Control Manager as System.ServiceProcess presents it: only the members the
// project calls. ServiceBase.Run hosts the service in this process; ServiceInstaller registers a service under
// HKLM\SYSTEM\CurrentControlSet\Services\<name> (Mono's registry); ServiceController.Start runs the registered
// ImagePath with mono.
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    /// <summary>
    /// The account a service runs as.
    /// </summary>
    public enum ServiceAccount
    {
        /// <summary>The local system account.</summary>
        LocalSystem = 2,
    }

    /// <summary>
    /// How a service starts (the registry value <c>Start</c>).
    /// </summary>
    public enum ServiceStartMode
    {
        /// <summary>At system start.</summary>
        Automatic = 2,

        /// <summary>When started by a user or program.</summary>
        Manual = 3,
    }

    /// <summary>
    /// A service: <see cref="Run"/> hosts it until it stops.
    /// </summary>
    public class ServiceBase : Component
    {
        private readonly ManualResetEvent _stopped = new ManualResetEvent(false);

        /// <summary>
        /// Runs the service in this process: calls OnStart with the command-line arguments and returns once
        /// <see cref="Stop"/> has been called.
        /// </summary>
        public static void Run(ServiceBase service)
        {
            service.OnStart(Environment.GetCommandLineArgs().Skip(1).ToArray());
            service._stopped.WaitOne();
        }

        /// <summary>Stops the service: calls OnStop, then lets <see cref="Run"/> return.</summary>
        public void Stop()
        {
            OnStop();
            _stopped.Set();
        }

        /// <summary>Called when the service starts.</summary>
        protected virtual void OnStart(string[] args)
        {
        }

        /// <summary>Called when the service stops.</summary>
        protected virtual void OnStop()
        {
        }
    }

    /// <summary>
    /// Sets the account of the services installed beside it.
    /// </summary>
    public class ServiceProcessInstaller : Installer
    {
        /// <summary>The account the services run as.</summary>
        public ServiceAccount Account { get; set; }

        /// <summary>The password of a user account.</summary>
        public string Password { get; set; }

        /// <summary>The name of a user account.</summary>
        public string Username { get; set; }
    }

    /// <summary>
    /// Registers a service with the service manager.
    /// </summary>
    public class ServiceInstaller : Installer
    {
        /// <summary>The name the service is registered and started by.</summary>
        public string ServiceName { get; set; } = "";

        /// <summary>The name shown to users.</summary>
        public string DisplayName { get; set; } = "";

        /// <summary>The description shown to users.</summary>
        public string Description { get; set; } = "";

        /// <summary>How the service starts.</summary>
        public ServiceStartMode StartType { get; set; } = ServiceStartMode.Manual;

        /// <summary>
        /// Writes HKLM\SYSTEM\CurrentControlSet\Services\&lt;ServiceName&gt;: ImagePath (the assembly being
        /// installed), DisplayName, Description, Start and ObjectName (the account of the sibling
        /// <see cref="ServiceProcessInstaller"/>).
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            var process = Parent.Installers.OfType<ServiceProcessInstaller>().First();
            using (var key = Registry.LocalMachine.CreateSubKey(ServiceController.ServicesKey + ServiceName))
            {
                key.SetValue("ImagePath", Context.Parameters["assemblypath"]);
                key.SetValue("DisplayName", DisplayName);
                key.SetValue("Description", Description);
                key.SetValue("Start", (int)StartType);
                key.SetValue("ObjectName", process.Account.ToString());
            }
        }
    }

    /// <summary>
    /// A registered service.
    /// </summary>
    public class ServiceController : Component
    {
        internal const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        private readonly string _name;

        /// <summary>Names the service.</summary>
        public ServiceController(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Starts the service: runs its ImagePath with mono, which finds these service-manager assemblies as it
        /// would find them in the GAC. Throws if the service is not registered.
        /// </summary>
        public void Start()
        {
            string imagePath;
            using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + _name))
            {
                if (key == null)
                {
                    // ERROR_SERVICE_DOES_NOT_EXIST, as the framework reports it.
                    throw new InvalidOperationException($"Cannot open {_name} service on computer '.'.", new Win32Exception(1060));
                }
                imagePath = (string)key.GetValue("ImagePath");
            }
            var start = new ProcessStartInfo("mono", "\"" + imagePath + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["MONO_PATH"] = Path.GetDirectoryName(typeof(ServiceController).Assembly.Location);
            Process.Start(start).Dispose();
        }
    }
}
