using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Obvetro.Workflow.EmailMonitor
{
    /// <summary>
    /// Used by /install and /uninstall (Program.cs). Registers the service as LocalSystem with an
    /// automatic start, as the task processor's installer does. Mono's ServiceInstaller cannot
    /// install; there the program runs under mono-service instead.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller { ServiceName = "Obvetro Email Monitor 5.5", StartType = ServiceStartMode.Automatic });
        }
    }
}
