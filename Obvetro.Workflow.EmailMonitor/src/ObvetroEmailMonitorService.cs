/*
 * Runs as a Windows service that repeatedly processes incoming email for each configured email
 * monitor across the system's data instances. OnStart prepares the log and temp directories, then
 * queues one processing pass on a thread-pool thread. Every pass ends by calling StartTimer, which
 * arms a one-shot timer whose handler runs the next pass. The timer is set up only once, guarded
 * by _bConfigureTimer, and is only started when _bTimerIsRunning shows it is not already pending.
 * Messages are appended to a daily log file unless the em_NOLOG setting turns logging off.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Timers;
using Obvetro.Workflow.AppService;
using System.Configuration;
using System.Collections;
using System.IO;
using System.Diagnostics;
using static Obvetro.Workflow.AppService.SystemSettings;


namespace Obvetro.Workflow.EmailMonitor
{
    public class ObvetroEmailMonitorService : ServiceBase
    {
        /// <summary>
        /// Set by LoadConfiguration; OnStart only queues a pass when it is set, and timer_Elapsed
        /// reloads the configuration while it is still false.
        /// </summary>
        bool _bConfigured;
        private Timer timer = new Timer();
        /// <summary>
        /// True until the first StartTimer call sets the interval and subscribes the handler; it is
        /// then false, so the handler is never added twice, which would run two passes per tick.
        /// </summary>
        bool _bConfigureTimer = true;

        string _sLogDirectory;
        string _sTempDirectory;

        /// <summary>
        /// Marks a started timer that has not yet fired; timer_Elapsed clears it so the StartTimer
        /// at the end of the next pass can start the timer again.
        /// </summary>
        bool _bTimerIsRunning = false;


        public ObvetroEmailMonitorService()
        {
            InitializeComponent();


        }

        protected override void OnStart(string[] args)
        {
            try
            {
                LoadConfiguration();
                // Queuing the first pass lets OnStart return without waiting for any email
                // processing.
                if (_bConfigured)
                    System.Threading.ThreadPool.QueueUserWorkItem(o =>
                    {
                        try
                        {
                            LaunchRequests();
                        }
                        catch (Exception ex)
                        {
                            Log(ex.Message + "\n" + ex.StackTrace, true);
                        }
                    });

            }
            catch (Exception ex)
            {
                Log(ex.Message + "\n" + ex.StackTrace, true);

            }
        }




        private void LaunchRequests()
        {
            try
            {
                // The values of the returned dictionary are read as DataInstance objects.
                var dids = new SystemSettingsService().LoadAllDataInstancesFromDB();
                IDictionaryEnumerator ienum = dids.GetEnumerator();
                DataInstance di = null;
                char[] sep = { ';', ',' };
                // A list of instance IDs separated by semicolons or commas and compared
                // case-insensitively; if empty or missing, every instance is processed. For
                // example "dev;Prod" becomes {"DEV","PROD"}, so an instance with ID "prod"
                // matches.
                string sAllowedDataInstances = ConfigurationManager.AppSettings["em_DataInstance"];
                while (ienum.MoveNext())
                {
                    di = (DataInstance)ienum.Value;
                    if ((string.IsNullOrEmpty(sAllowedDataInstances) || sAllowedDataInstances.ToUpper().Split(sep, StringSplitOptions.RemoveEmptyEntries).Contains(di.ID.ToUpper())))
                    {
                        Token token = Token.SecurityService.SystemToken(di.ID);
                        // Stored in the app domain and overwritten for each instance in turn.
                        AppDomain.CurrentDomain.SetData("token", token);

                        EmailMonitorService ss = new EmailMonitorService(token);
                        Obvetro.Workflow.AppService.EmailMonitorList emailMonitorList = ss.List();
                        int nProcessedEmails = 0;
                        foreach (Obvetro.Workflow.AppService.EmailMonitor email in emailMonitorList)
                        {
                            try
                            {
                                // Only monitors whose Active value is exactly "Yes" are processed.
                                if (email.Active == "Yes")
                                {
                                    nProcessedEmails = ss.ProcessAllEmails(email);
                                    if (nProcessedEmails > 0)
                                        Log("Processed " + nProcessedEmails.ToString() + " emails from " + di.ID + ":" + email.Name);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Caught per monitor, so one failing monitor does not stop the
                                // remaining ones or other instances.
                                Log("Exception in Email Monitor " + email.Name + "\n" + ex.Message + "\n" + ex.StackTrace, true);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(ex.Message + "\n" + ex.StackTrace, true);
                if (ex.InnerException != null)
                    Log("Inner exception: " + ex.InnerException.Message + "\n" + ex.InnerException.StackTrace, true);
            }
            // Reached after a successful pass or a logged failure, so polling is rescheduled after
            // every pass; only the first call configures the timer.
            StartTimer(_bConfigureTimer);

        }
        protected bool LoadConfiguration()
        {
            _sLogDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "em_logs");
            if (!(Directory.Exists(_sLogDirectory)))
            {
                System.IO.Directory.CreateDirectory(_sLogDirectory);
                Log("Directory " + _sLogDirectory + " just created");
            }
            Log("Starting Service");

            // If temp_path is not set, BaseDirectory\temp is used instead.
            _sTempDirectory = ConfigurationManager.AppSettings["temp_path"];
            if (string.IsNullOrEmpty(_sTempDirectory))
                _sTempDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");
            if (!Directory.Exists(_sTempDirectory))
                Directory.CreateDirectory(_sTempDirectory);

            Log("Temp files will be stored in: " + _sTempDirectory);
            _bConfigured = true;
            return true;

        }

        public void StartTimer(bool bConfigure)
        {
            if (bConfigure)
            {
                _bConfigureTimer = false;
                string sinterval = ConfigurationManager.AppSettings["em_interval"];

                // em_interval is in minutes; when it is missing, 5 gives 5 * 60 * 1000 = 300000
                // ms. A non-numeric value makes int.Parse throw.
                timer.Interval = int.Parse(sinterval ?? "5") * 60 /* seconds */ * 1000; /* milliseconds */

                timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
                // The timer fires only once, so the next pass is scheduled by the StartTimer call
                // at the end of the current one.
                timer.AutoReset = false;
                timer.Enabled = true;
                Log("Starting timer with interval: " + timer.Interval.ToString());
            }
            if (!_bTimerIsRunning)
            {
                _bTimerIsRunning = true;
                timer.Start();
            }
        }
        void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Cleared first so the StartTimer call inside LaunchRequests can restart the
                // timer.
                _bTimerIsRunning = false;
                if (!_bConfigured)
                {
                    LoadConfiguration();
                }

                LaunchRequests();
            }
            catch (Exception ex)
            {
                Log(ex.Message + "\n" + ex.StackTrace, true);
                // Restarts the timer when a pass throws, so polling continues.
                StartTimer(_bConfigureTimer);

            }
        }
        protected void Log(string sMessage)
        {
            Log(sMessage, false);
        }
        protected void Log(string sMessage, bool bLogToApp)
        {
            // Setting em_NOLOG to "NOLOG" suppresses both the file log and LogToApp.
            if ("NOLOG" == ConfigurationManager.AppSettings["em_NOLOG"])
                return;
            // log to file
            StreamWriter w = new StreamWriter(Path.Combine(_sLogDirectory,
                DateTime.Now.ToString("yyyyMMdd") + "_em.log"), true);
            w.WriteLine(DateTime.Now.ToString() + "\t" + sMessage);
            w.Close();
            if (bLogToApp)
                LogToApp(sMessage, false);
        }
        protected void LogToApp(string sMessage, bool bThrow)
        {

        }
        protected override void OnStop()
        {
        }


        private IContainer components = null;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

    }
}
