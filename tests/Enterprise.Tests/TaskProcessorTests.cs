using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // P1, the task processor (Obvetro.Workflow.WindowsTaskProcessor): one pass of ObvetroService.timer_Elapsed, the handler its timer runs, in
  // this process, over requests started through the engine. First with the tenants as the pass loads them from
  // the database (demo has no licence, so it is left alone), then with demo licensed by the test (DemoTenant).
  public class TaskProcessorTests
  {
    private static void RunPass()
    {
      // The folders OnStart makes beside the program before its timer runs.
      Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tp_logs"));
      Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tp_status"));
      // ObvetroService is internal to the program's assembly (Obvetro.Workflow.WindowsTaskProcessor.exe).
      Type type = Type.GetType("Obvetro.Workflow.WindowsTaskProcessor.ObvetroService, Obvetro.Workflow.WindowsTaskProcessor", true);
      object service = Activator.CreateInstance(type, true);
      try
      {
        type.GetMethod("timer_Elapsed", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { null, null });
      }
      catch (TargetInvocationException e)
      {
        throw e.InnerException;
      }
    }

    private static InstanceRecipientTask Assigned(Token token, Instance instance, Task task)
    {
      return new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instance.SID).Single(t => t.TaskSID == task.SID);
    }

    [Fact]
    public void APassTimesOutRemindsAndStartsDueScheduledTasksOfTheLicensedTenantOnly()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Pass");
      ContactProfile worker = Engine.NewContact(token, marker.Replace("Pass", "Worker"));
      var irts = new InstanceRecipientTask.InstanceRecipientTaskService(token);

      // Start -> Review (Approval) for the worker: one request whose task is overdue, one whose reminder is due.
      var design = new DesignedProcess(token, marker);
      Task review = design.AddTask("Review " + marker, DesignedProcess.ApprovalType, design.Start);
      design.Connect(review, design.End);
      design.AddRecipients(review, DesignedProcess.User(worker));
      design.Publish();
      Instance overdue = Engine.Start(token, design.Process, "Overdue " + marker, out _);
      Instance reminded = Engine.Start(token, design.Process, "Reminded " + marker, out _);
      InstanceRecipientTask late = Assigned(token, overdue, review), remind = Assigned(token, reminded, review);
      // The dates a task's settings or an assigner set (RecipientService.AddInstanceMembers writes them so).
      irts.UpdateorInsertRecipDates(late.SID, late.InstanceTaskSID, late.UserSID, null, null, DateTime.UtcNow.AddHours(-2), null);
      irts.UpdateorInsertRecipDates(remind.SID, remind.InstanceTaskSID, remind.UserSID, null, DateTime.UtcNow.AddHours(-1), null, null);

      // Start -> Schedule (Task Scheduler, the worker picks yesterday 9 AM UTC for Follow-up) -> Follow-up.
      var scheduling = new DesignedProcess(token, marker + " scheduled");
      Task schedule = scheduling.AddTask("Schedule " + marker, "786edbd7-3ccd-42cf-82da-1ac265f7132d", scheduling.Start);
      Task followUp = scheduling.AddTask("Follow-up " + marker, DesignedProcess.ApprovalType, schedule);
      Engine.WhenCompleted(token, followUp); // MelreTix.Service UpdateRule: Follow-up starts when Schedule completes
      scheduling.Connect(followUp, scheduling.End);
      scheduling.AddRecipients(schedule, DesignedProcess.User(worker));
      scheduling.AddRecipients(followUp, DesignedProcess.User(worker));
      new TaskEngine(token).UpdateTaskConfig(schedule.SID, schedule.PlugInID,
        new[] { new object[] { "Task Scheduled", "NameOfScheduledTask" }, new object[] { followUp.SID, "Follow-up" } });
      scheduling.Publish();
      Instance scheduled = Engine.Start(token, scheduling.Process, "Scheduled " + marker, out _);
      // MelreTix.Service ExecuteTask as the worker: the task's script_restpost with the picked [date, hour, AM/PM, zone].
      Token workerToken = Engine.SignIn(worker);
      InstanceRecipientTask scheduler = new InstanceRecipientTask.InstanceRecipientTaskService(workerToken).Select(Assigned(token, scheduled, schedule).SID);
      new TaskEngine(workerToken).ExecTaskInEngine(scheduler, new[] { new object[] { "script_restpost",
        new[] { new object[] { DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd"), "9", "AM", "Etc/UTC" } } } }, TaskAction.Execute);
      InstanceRecipientTask waiting = Assigned(token, scheduled, followUp);
      Assert.Equal(TaskState.Scheduled, waiting.TaskState);
      Assert.Equal(DateTime.UtcNow.Date.AddDays(-1).AddHours(9), waiting.ScheduledDate);

      // Unlicensed: the pass loads the tenants itself and finds none with a licence.
      object tenants = AppDomain.CurrentDomain.GetData("DATA_INTANCES_HASH_TABLE");
      AppDomain.CurrentDomain.SetData("DATA_INTANCES_HASH_TABLE", null);
      try
      {
        RunPass();
        Assert.Empty((ICollection)AppDomain.CurrentDomain.GetData("DATA_INTANCES_HASH_TABLE"));
      }
      finally
      {
        AppDomain.CurrentDomain.SetData("DATA_INTANCES_HASH_TABLE", tenants);
      }
      Assert.Equal(TaskState.Initialized, irts.Select(late.SID).TaskState);
      Assert.Equal(TaskState.Scheduled, irts.Select(waiting.SID).TaskState);

      // Licensed by the test.
      DateTime before = DateTime.UtcNow;
      RunPass();

      Assert.Equal(TaskState.Timed_Out, irts.Select(late.SID).TaskState);
      // Re-evaluated: the request's task takes its recipient's time-out.
      Assert.Equal(TaskState.Timed_Out, new InstanceTask.InstanceTaskService(token).Select(late.InstanceTaskSID).TaskState);
      Assert.Contains(worker.Email, SmtpSink.Find("Reminder: Task waiting: Review " + marker).To.Mailboxes.Select(m => m.Address));
      Assert.True(irts.Select(remind.SID).ReminderDate >= before.AddSeconds(-1));
      Assert.Equal(TaskState.Initialized, irts.Select(waiting.SID).TaskState);
      string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tp_logs", DateTime.Now.ToString("yyyyMMdd") + "_tp.log"));
      Assert.Contains("demo complete", log);
      Assert.True(File.GetLastWriteTimeUtc(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tp_status", "tp_laststatus.htm")) >= before.AddSeconds(-1));
    }
  }
}
