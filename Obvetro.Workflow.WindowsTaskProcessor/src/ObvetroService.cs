/*
 * Runs as a Windows service that processes outstanding workflow tasks on a timer. OnStart reads
 * the interval, makes sure the log and status folders exist and starts the timer; each Elapsed
 * event then runs one pass. The pass loads every data instance and gets a system token for each
 * one. It sorts that instance's outstanding recipient tasks into reminders, timeouts and due
 * scheduled tasks, acts on each group, and re-evaluates the affected workflow instances. Progress
 * and errors are appended to dated files in tp_logs, and the time each pass finished is written to
 * tp_status.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;
using System.Configuration;
using Obvetro.Workflow.AppService;
using static Obvetro.Workflow.AppService.SystemSettings;
using static Obvetro.Workflow.AppService.TaskEngine;
using static Obvetro.Workflow.AppService.InstanceRecipientTask;
using static Obvetro.Workflow.AppService.Instance;
using static Obvetro.Workflow.AppService.Token;
using static Obvetro.Workflow.AppService.Token.SecurityService;
using static Obvetro.Workflow.AppService.InstanceTask;
using static Obvetro.Workflow.AppService.InstanceTaskData;
using static Obvetro.Workflow.AppService.TaskType;

namespace Obvetro.Workflow.WindowsTaskProcessor
{
    #region class "ObvetroService"
    partial class ObvetroService : System.ServiceProcess.ServiceBase
    {
        public ObvetroService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Drives the repeated passes; its interval and handler are set in OnStart, and each
        /// Elapsed event runs timer_Elapsed.
        /// </summary>
        System.Timers.Timer timer = new System.Timers.Timer();
        /// <summary>
        /// Set for the whole of a pass, so an Elapsed event that fires while a pass is still
        /// running returns without doing any work.
        /// </summary>
        private bool running = false;

        Obvetro.Workflow.AppService.Token.SecurityService secService = new SecurityService();
        /// <summary>
        /// Holds the token of the data instance currently being processed; each loop iteration
        /// overwrites it.
        /// </summary>
        Token t;

        protected override void OnStart(string[] args)
        {
            // tp_interval is a whole number of minutes, and int.Parse throws if the setting is
            // missing or not an integer. For example, "5" gives 5 * 60 * 1000 = 300000 ms.
            string interval = ConfigurationManager.AppSettings["tp_interval"];
            timer.Interval = int.Parse(interval) * 60 * 1000;
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            // AutoReset makes the timer fire again every interval instead of only once.
            timer.AutoReset = true;
            timer.Enabled = true;

            // ensure required directories exist
            if (!Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tp_logs")))
            {
                // StreamWriter cannot create a missing folder, and the log writes below swallow
                // their exceptions, so without these folders the log and status output would be
                // lost without any error.
                Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tp_logs"));
            }
            if (!Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tp_status")))
            {
                Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tp_status"));
            }

            timer.Start();
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!running)
            {
                running = true;
                // Reset in the finally below, so that a pass that fails early (loading the tenants
                // or the task types) does not stop every later pass.
                try
                {

                // Load all data instances
                SystemSettingsService settingsService = new SystemSettingsService();
                // Each value in this dictionary is cast to DataInstance below, and every one of
                // them is processed in turn during this pass.
                IDictionary temp = settingsService.LoadAllDataInstancesFromDB();

                DataInstance di = null;

                // The task types are loaded once per pass, before any data instance is handled.
                TaskEngine te = new TaskEngine(null);
                te.LoadTaskTypes();

                // Iterate through each data instance
                IDictionaryEnumerator diEnum = temp.GetEnumerator();
                while (diEnum.MoveNext())
                {
                    di = (DataInstance)diEnum.Value;

                    // This try is per data instance, so a failure is written to the .error file
                    // and the loop moves on to the next instance instead of ending the pass.
                    try
                    {
                        // The token is also put in the AppDomain-wide "token" slot, where it
                        // replaces the value set for the previous data instance.
                        t = SecurityService.SystemToken(di.ID);

                        AppDomain.CurrentDomain.SetData("token", t);

                        // These lists are filled by the scan of outstanding tasks and then used by
                        // the action loops that follow. They are recreated for each data instance,
                        // so nothing carries over between instances.
                        InstanceRecipientTaskList timeouts = new InstanceRecipientTaskList();
                        InstanceRecipientTaskList reminders = new InstanceRecipientTaskList();
                        InstanceRecipientTaskList scheduledtasks = new InstanceRecipientTaskList();
                        InstanceList completedInstances = new InstanceList();
                        InstanceList executedInstances = new InstanceList();
                        InstanceList scheduledInstances = new InstanceList();
                        InstanceTaskList executedInstanceTasks = new InstanceTaskList();

                        // If no token is returned, every list stays empty and only the plain
                        // "complete" log line is written for this instance.
                        if (t != null)
                        {
                            InstanceRecipientTaskService irts = new InstanceRecipientTaskService(t);
                            InstanceTaskService its = new InstanceTaskService(t);
                            TaskTypeService tts = new TaskTypeService(t);
                            tts.List(null);

                            InstanceRecipientTaskList outstanding = irts.OutstandingTasks();

                            InstanceService instanceService = new InstanceService(t);

                            new BizHours(t);

                            foreach (InstanceRecipientTask outTask in outstanding)
                            {
                                // Open tasks can time out or get a reminder. Scheduled tasks are
                                // candidates for a scheduled start. Completed tasks are ignored.
                                if (outTask.TaskState != TaskState.Completed && outTask.TaskState != TaskState.Scheduled)
                                {
                                    DateTime TaskReminderDate = outTask.ReminderDate;
                                    // DateTime.MinValue means "no date" here, both for the timeout
                                    // and for the reminder check.
                                    DateTime TaskTimeoutDate = DateTime.MinValue;

                                    if (outTask.TimeoutDate != DateTime.MinValue)
                                    {
                                        TaskTimeoutDate = outTask.TimeoutDate;
                                    }

                                    // The timeout check comes before the reminder check, and they
                                    // are joined by else-if, so a task past both dates is only
                                    // timed out. For example, with a reminder at 09:00, a timeout
                                    // at 10:00 and the time now 10:30, the task goes into timeouts
                                    // only.
                                    if (TaskTimeoutDate != DateTime.MinValue && DateTime.UtcNow > TaskTimeoutDate)
                                    {
                                        // If IgnoreTimeout is set, the task is Started and its
                                        // type SID matches the literal, the timeout applies only
                                        // when no form data has been saved. Otherwise any overdue
                                        // task times out.
                                        if (outTask.BaseTask.IgnoreTimeout && outTask.TaskState == TaskState.Started && outTask.BaseTask.TaskTypeSID == "b5aa194f-6a24-4c3e-949b-327413961ae8") // ignore timeout and this is a form based task
                                        {
                                            int count = (new InstanceTaskDataService(t)).ListByRecipient(outTask.SID).Count;
                                            // A count of 0 times the task out. If any rows are
                                            // saved, the task is skipped in this pass and checked
                                            // again in the next one.
                                            if (count < 1)  // if there is no data saved in this task's form
                                            {
                                                timeouts.Add(outTask);
                                            }
                                        }
                                        else
                                        {
                                            timeouts.Add(outTask);
                                        }
                                    }
                                    else if (TaskReminderDate != DateTime.MinValue && DateTime.UtcNow > TaskReminderDate)
                                    {
                                        reminders.Add(outTask);
                                    }
                                }
                                else if (outTask.TaskState == TaskState.Scheduled)
                                {
                                    // The scheduled date is converted with UniversalDate before it
                                    // is compared with UtcNow. Because the test is <=, a task
                                    // scheduled for exactly now is started.
                                    DateTime ScheduledDate = outTask.UniversalDate(outTask.ScheduledDate);

                                    if (ScheduledDate <= DateTime.UtcNow)
                                    {
                                        scheduledtasks.Add(outTask);
                                    }
                                }
                            }

                            // One timestamp is used for every reminder in this pass, and it is
                            // stored as the task's ReminderDate before the reminder is sent.
                            DateTime reminderDate = DateTime.UtcNow;
                            foreach (InstanceRecipientTask task in reminders)
                            {
                                task.ReminderDate = reminderDate;
                                irts.SendReminder(task);
                            }

                            // Each timed-out task gets the Timed_Out state and the same end time
                            // and is saved. Its instance is added only if its SID is not already
                            // in the list, so three timeouts spread over two instances lead to two
                            // evaluations.
                            DateTime timeoutDate = DateTime.UtcNow;
                            foreach (InstanceRecipientTask task in timeouts)
                            {
                                task.TaskState = TaskState.Timed_Out;
                                task.EndDate = timeoutDate;
                                irts.SetState(task);

                                Instance instance = instanceService.Select(task.InstanceSID);   // grab the instance

                                if (!completedInstances.Exists(delegate(Instance ins) { return (ins.SID == instance.SID); }))
                                {
                                    completedInstances.Add(instance);
                                }
                            }

                            // The instances are evaluated only after every timeout in this data
                            // instance has been saved.
                            foreach (Instance instance in completedInstances)
                            {
                                instanceService.Evaluate(instance);
                            }

                            foreach (InstanceRecipientTask scheduledtask in scheduledtasks)
                            {
                                // The recipient task moves from Scheduled to Initialized before
                                // it runs.
                                scheduledtask.TaskState = TaskState.Initialized;
                                irts.SetState(scheduledtask);

                                // The parent instance task is looked up in executedInstanceTasks
                                // first and loaded by SID when it is not found there.
                                InstanceTask executedInstanceTask = executedInstanceTasks.Find(delegate(InstanceTask it) { return (it.SID == scheduledtask.InstanceTaskSID); });
                                if (executedInstanceTask == null)
                                {
                                    executedInstanceTask = its.Select(scheduledtask.InstanceTaskSID);
                                }

                                // The parent instance task is reopened as well, but only if it was
                                // Scheduled.
                                if (executedInstanceTask.TaskState == TaskState.Scheduled)
                                {
                                    executedInstanceTask.TaskState = TaskState.Initialized;
                                    its.Update(executedInstanceTask);
                                }

                                // Scheduled tasks that belong to the same instance share one
                                // loaded Instance object during this pass.
                                Instance scheduledInstance = scheduledInstances.Find(delegate(Instance ins) { return (ins.SID == scheduledtask.InstanceSID); });
                                if (scheduledInstance == null)
                                {
                                    scheduledInstance = instanceService.Select(scheduledtask.InstanceSID);
                                    scheduledInstances.Add(scheduledInstance);
                                }

                                // ExecuteBySystem is the left operand of &&, so it is always
                                // called, even for "General Notification" tasks, which then use
                                // the next branch. A true result for any other task type runs the
                                // task as a system task.
                                if (instanceService.ExecuteBySystem(executedInstanceTask, scheduledInstance, true) && scheduledtask.BaseTask.TaskTypeName != "General Notification")
                                {
                                    instanceService.ExecuteSystemTask(executedInstanceTask, null, scheduledInstance, scheduledtask);

                                    if (!executedInstances.Exists(delegate(Instance ins) { return (ins.SID == scheduledInstance.SID); }))
                                    {
                                        executedInstances.Add(scheduledInstance);
                                    }
                                }
                                else if (scheduledtask.BaseTask.TaskTypeName == "General Notification")
                                {
                                    // A notification task is finished here in one step. The parent
                                    // is marked Started with its start time, the recipients are
                                    // resolved and notified, and the recipient task is saved as
                                    // Completed.
                                    executedInstanceTask.TaskState = TaskState.Started;
                                    its.UpdateStartTime(executedInstanceTask.SID);

                                    List<GroupMember> recipients = instanceService.InitializeRecipients(executedInstanceTask, scheduledInstance);
                                    instanceService.EvaluateDynamicRecipients(recipients, null, scheduledInstance, executedInstanceTask);

                                    executedInstanceTask.OverrideTaskState = null;  // set to where this can be reused by branching and other task types

                                    instanceService.NotifyRecipients(executedInstanceTask, null, scheduledInstance, TaskState.Completed, recipients);

                                    scheduledtask.TaskState = TaskState.Completed;
                                    scheduledtask.EndDate = DateTime.UtcNow;
                                    irts.SetState(scheduledtask);

                                    if (!executedInstances.Exists(delegate(Instance ins) { return (ins.SID == scheduledInstance.SID); }))
                                    {
                                        executedInstances.Add(scheduledInstance);
                                    }
                                }
                                else // simple task (user task) or sub instance action (Instance task type [Create, Callback, etc])
                                {
                                    // In this branch the recipient task stays Initialized, as set
                                    // above. Its instance is not added to executedInstances, so it
                                    // is not evaluated in this pass.
                                    instanceService.NotifyRecipient(scheduledtask, scheduledInstance); // notify the owner of scheduled task
                                }
                            }

                            // to handle task routing / branching
                            foreach (Instance instance in executedInstances)
                            {
                                instanceService.Evaluate(instance);
                            }
                        }

                        try
                        {
                            // One line per data instance is appended to a file named after the
                            // local date, such as 20240131_tp.log. The "timeouts" figure is
                            // completedInstances.Count, which is the number of distinct instances
                            // that had a timeout, not the number of tasks.
                            if (completedInstances.Count > 0 || reminders.Count > 0)
                            {
                                StreamWriter sw = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tp_logs", System.DateTime.Now.ToString("yyyyMMdd") + "_tp.log"), true);
                                sw.WriteLine(DateTime.Now.ToString() + "\t" + di.ID + " complete\t" + completedInstances.Count.ToString() + " timeouts\t" + reminders.Count.ToString() + " reminders");
                                sw.Close();
                            }
                            else
                            {
                                StreamWriter sw = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tp_logs", System.DateTime.Now.ToString("yyyyMMdd") + "_tp.log"), true);
                                sw.WriteLine(DateTime.Now.ToString() + "\t" + di.ID + " complete");
                                sw.Close();
                            }
                        }
                        catch
                        {
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Errors go to a file with the same date name but a .error extension,
                            // and a failure to write it is ignored.
                            StreamWriter sw = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tp_logs", System.DateTime.Now.ToString("yyyyMMdd") + "_tp.error"), true);
                            sw.WriteLine(DateTime.Now.ToString() + "\t" + di.ID + " error\t" + ex.Message + "\t" + ex.StackTrace);
                            sw.Close();
                        }
                        catch
                        {
                        }
                    }
                }

                try
                {
                    // The file is overwritten on each pass with the UTC time the pass finished. It
                    // is written even when some data instances failed.
                    StreamWriter sw = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tp_status", "tp_laststatus.htm"), false);
                    sw.WriteLine(DateTime.UtcNow);
                    sw.Close();
                }
                catch
                {
                }
                }
                finally
                {
                running = false;
                }
            }
        }

        protected override void OnStop()
        {
        }
    }
    #endregion
}
