/*
 * Entry point that either installs or removes the Windows service or runs it. The first argument
 * "/install" or "/uninstall", matched case-insensitively, drives a TransactedInstaller that holds
 * a ProjectInstaller and points at this executable. Any other argument, or none, hands the service
 * to the service control manager.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Obvetro.Workflow.EmailMonitor
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            string sArg = null;
            if (args.Length > 0)
                sArg = args[0];

            if (sArg != null && sArg.ToLower() == "/install")
            {
                var ti = new TransactedInstaller();
                var pi = new ProjectInstaller();
                ti.Installers.Add(pi);
                // The /assemblypath parameter tells the installer which executable to register as
                // the service.
                string[] cmdline = { String.Format("/assemblypath={0}", System.Reflection.Assembly.GetExecutingAssembly().Location) };
                var ctx = new InstallContext("", cmdline);
                ti.Context = ctx;

                try
                {

                    // Any existing registration is removed first, so installing again replaces it
                    // instead of failing.
                    ti.Uninstall(null);

                }
                catch (Exception ex)
                {
                    // create the event source if the service wasn't found
                    if (!System.Diagnostics.EventLog.SourceExists("Obvetro Email Monitor 5.5"))
                    {
                        // The source is registered in the System log before use, because
                        // WriteEntry needs an existing source.
                        System.Diagnostics.EventLog.CreateEventSource("Obvetro Email Monitor 5.5", "System");
                        Console.WriteLine("CreatingEventSource");
                    }


                    var log = new System.Diagnostics.EventLog { Source = "Obvetro Email Monitor 5.5" };
                    // A failed uninstall is recorded as an error, and installation then continues.
                    log.WriteEntry(ex.Message, System.Diagnostics.EventLogEntryType.Error);

                }

                // An empty Hashtable is passed as the installer's saved state.
                ti.Install(new System.Collections.Hashtable());
                return;
            }
            if (sArg != null && sArg.ToLower() == "/uninstall")
            {

                var ti = new TransactedInstaller();
                var pi = new ProjectInstaller();
                ti.Installers.Add(pi);
                string[] cmdline = { String.Format("/assemblypath={0}", System.Reflection.Assembly.GetExecutingAssembly().Location) };
                var ctx = new InstallContext("", cmdline);
                ti.Context = ctx;
                ti.Uninstall(null);
                return;
            }
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
			{
				new ObvetroEmailMonitorService()
			};
            // Blocks while the service runs and returns once it stops.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
