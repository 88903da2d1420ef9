// Stand-in for the agent HP_SureRun.exe, which belongs to another program: the service HPSureRun with its
// installer. When started it appends a line to HP_SureRun.log beside itself and stops.
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;

namespace SureRunAgent
{
    /// <summary>
    /// Registers the service HPSureRun (automatic start, local system account).
    /// </summary>
    [RunInstaller(true)]
    public class AgentInstaller : Installer
    {
        /// <summary>Creates the process and service installers.</summary>
        public AgentInstaller()
        {
            Installers.AddRange(new Installer[]
            {
                new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem },
                new ServiceInstaller { ServiceName = "HPSureRun", DisplayName = "HP Sure Run", StartType = ServiceStartMode.Automatic },
            });
        }
    }

    /// <summary>
    /// The service HPSureRun.
    /// </summary>
    public class AgentService : ServiceBase
    {
        private static void Main()
        {
            Run(new AgentService());
        }

        /// <summary>Records the start in HP_SureRun.log beside the agent, then stops.</summary>
        protected override void OnStart(string[] args)
        {
            var log = Path.Combine(Path.GetDirectoryName(typeof(AgentService).Assembly.Location), "HP_SureRun.log");
            File.AppendAllText(log, $"{DateTime.Now:yyyy/MM/dd HH:mm:ss} HPSureRun started\n");
            Stop();
        }
    }
}
