using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Configuration;
using System.Reflection;
using System.Collections;

namespace Obvetro.Workflow.WindowsTaskProcessor
{
    static class Program
    {
        private const string m_sSHADOW_APPDOMAIN = "ShadowDomain";
        /// <summary>
        /// Main runs twice. In the default domain it creates the shadow domain and re-executes the
        /// entry assembly there. That second run matches the friendly name and goes on to
        /// _RunApplication.
        /// </summary>
        static void Main(string[] args)
        {
            //Create the application domain and run the application there. Under Mono's
            //mono-service the service runs in the domain it starts, where its RunService hook is set.
            if (AppDomain.CurrentDomain.FriendlyName != m_sSHADOW_APPDOMAIN
                && typeof(ServiceBase).GetField("RunService", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(null) == null)
            {
                _CreateShadowCopyDomain(args);
                return;
            }

            //now we should be in the shadow domain
            _RunApplication(args);
        }

        /// <summary>
        /// Create the shadow copy domain and run the application there
        /// </summary>
        private static void _CreateShadowCopyDomain(string[] args)
        {
            AppDomain oCurrentDomain = AppDomain.CurrentDomain;

            AppDomainSetup oSetup = new AppDomainSetup();
            oSetup.PrivateBinPath = oCurrentDomain.SetupInformation.PrivateBinPath;
            oSetup.PrivateBinPathProbe = oCurrentDomain.SetupInformation.PrivateBinPathProbe;
            oSetup.ApplicationBase = oCurrentDomain.SetupInformation.ApplicationBase;

            // The application base and plugins_path are shadow-copied, so assemblies load from
            // copies and the originals can be replaced while the service runs.
            oSetup.ShadowCopyDirectories = oCurrentDomain.SetupInformation.ApplicationBase + ";" + ConfigurationManager.AppSettings["plugins_path"];
            oSetup.ShadowCopyFiles = "true";

            AppDomain oShadow = AppDomain.CreateDomain(m_sSHADOW_APPDOMAIN, oCurrentDomain.Evidence, oSetup);
            // Synchronous: it returns only when Main in the shadow domain returns, which keeps the
            // process alive for the service.
            oShadow.ExecuteAssemblyByName(Assembly.GetEntryAssembly().FullName, args);
        }

        /// <summary>
        /// run the actual application in the ShadowDomain.  
        /// This ensures that dlls used in the application
        /// can be overwritten in the future as the dlls
        /// are in a shadow copy domain
        /// </summary>
        private static void _RunApplication(string[] args)
        {
            String parms = null;
            if (args.Length > 0)
            {
                parms = args[0]; // arg [0] is the install / uninstall command
            }

            // Only the first argument is checked, case-insensitively. Anything else runs as a
            // service.
            if (parms != null && parms.ToLower() == "/install")
            {
                TransactedInstaller installer = new TransactedInstaller();

                ProjectInstaller prjInstall = new ProjectInstaller();
                installer.Installers.Add(prjInstall);

                // The service registration points at this executable.
                String[] cmdline = { string.Format("/assemblypath={0}", Assembly.GetExecutingAssembly().Location) };
                InstallContext ctx = new InstallContext("", cmdline);
                installer.Context = ctx;

                // Install first removes any existing registration. A failure there is logged and
                // installing continues.
                try
                {
                    installer.Uninstall(null);
                }
                catch (Exception e)
                {
                    EventLog log = new EventLog();
                    log.Source = Assembly.GetExecutingAssembly().GetName().Name;
                    log.WriteEntry(e.Message, EventLogEntryType.Error);
                }

                // TransactedInstaller rolls back all of its installers if any one fails.
                installer.Install(new Hashtable());
            }
            else if (parms != null && parms.ToLower() == "/uninstall")
            {
                TransactedInstaller installer = new TransactedInstaller();

                ProjectInstaller prjInstall = new ProjectInstaller();
                installer.Installers.Add(prjInstall);

                String[] cmdline = { string.Format("/assemblypath={0}", Assembly.GetExecutingAssembly().Location) };
                InstallContext ctx = new InstallContext("", cmdline);
                installer.Context = ctx;

                installer.Uninstall(null);
            }
            else
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new ObvetroService() };
                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
