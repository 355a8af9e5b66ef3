using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Obvetro.ObjConversionService;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // E6: completing, cancelling and reassigning tasks of requests started by the engine, the
  // milestone a completed task sets on its request, and a child request whose completion completes
  // the parent's task. Each step calls Obvetro.Workflow.AppService as the web service (MelreTix.Service) does.
  public class TaskActionTests
  {
    private const string LaunchRequestType = "30baf3f9-59a2-4288-a1ce-e139447ff39e"; // plugins/LaunchRequest/task_launchrequest.xml

    // The Approval task's choices as its designer saves them (Approval.SaveOptions through
    // iapi.configdata SET, i.e. TaskEngine.UpdateTaskConfig): a header row, then one row per choice.
    private static void ConfigureApproval(Token token, Task task)
    {
      new TaskEngine(token).UpdateTaskConfig(task.SID, DesignedProcess.ApprovalType, new[]
      {
        new object[] { "AllowEmail", "RequireComments", "Approval", "ApprovalComplete" },
        new object[] { "No", "No", "Approve", "Yes" },
        new object[] { null, null, "Reject", "Yes" },
      });
    }

    // A published process: Start -> Approve (an Approval task of the approver) -> End.
    private static DesignedProcess ApprovalProcess(Token token, string marker, ContactProfile approver, out Task approve)
    {
      var design = new DesignedProcess(token, marker);
      approve = design.AddTask("Approve " + marker, DesignedProcess.ApprovalType, design.Start);
      design.Connect(approve, design.End);
      design.AddRecipients(approve, DesignedProcess.User(approver));
      ConfigureApproval(token, approve);
      return design;
    }

    // MelreTix.Service CompleteTask: the posted body read by StreamMessageConverter, the task opened (only a
    // configured task, i.e. one with task attributes, as the recipient task's view counts them), then
    // the template's script_restpost run in the engine.
    private static object CompleteTask(Token token, string irtSid, string body)
    {
      object posted = new StreamMessageConverter().ConvertStreamMessageToDictionary(new MemoryStream(Encoding.UTF8.GetBytes(body)));
      var service = new InstanceRecipientTask.InstanceRecipientTaskService(token);
      InstanceRecipientTask irt = service.Select(irtSid);
      Assert.Equal("Yes", irt.BaseTask.IsConfigured);
      service.Open(irt.SID);
      return new TaskEngine(token).ExecTaskInEngine(irt, new[] { new object[] { "script_restpost", posted } }, TaskAction.Execute);
    }

    private static InstanceRecipientTask OnlyTask(Token token, string instanceSid)
    {
      return Assert.Single(new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instanceSid));
    }

    // The one message to the address whose subject holds the marker, in the SMTP sink (SmtpSink).
    private static MimeKit.MimeMessage MailTo(string address, string marker)
    {
      for (int i = 0; i < 40; i++)
      {
        List<MimeKit.MimeMessage> found = Directory.GetFiles(SmtpSink.MailDir).Select(f => MimeKit.MimeMessage.Load(f))
          .Where(m => (m.Subject ?? "").Contains(marker) && m.To.Mailboxes.Any(a => a.Address == address)).ToList();
        if (found.Count > 0)
          return Assert.Single(found);
        System.Threading.Thread.Sleep(250);
      }
      throw new Xunit.Sdk.XunitException("no message to " + address + " with subject '" + marker + "'");
    }

    private static object[] Request(string instanceSid)
    {
      return DemoTenant.Rows("SELECT INSTANCE_STATE, LAST_MILESTONE FROM INSTANCE WHERE INSTANCE_GUID = @g", "@g", DbType.Guid, instanceSid).Rows[0].ItemArray;
    }

    // Completing an Approval task with the posted choice writes the answer as the task's data,
    // completes the task, and moves the request on to its end; the task's milestone (MelreTix.Service
    // SaveTaskDetail: SetMilestone, MilestoneText) is set on the request as the task completes.
    [Fact]
    public void CompletingAnApprovalTaskWritesTheChoiceSetsTheMilestoneAndCompletesTheRequest()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Complete");
      ContactProfile approver = Engine.NewContact(token, marker.Replace("Complete", "Approver"));
      DesignedProcess design = ApprovalProcess(token, marker, approver, out Task approve);
      new Task.TaskService(token).UpdateTaskDetail(new object[][] { new object[] { "SID", approve.SID }, new object[] { "SetMilestone", true },
        new object[] { "MilestoneText", "Approved " + marker } });
      design.Publish();
      Instance instance = Engine.Start(token, design.Process, marker, out _);
      InstanceRecipientTask irt = OnlyTask(token, instance.SID);
      Assert.Equal(new object[] { "Started", DBNull.Value }, Request(instance.SID));

      CompleteTask(token, irt.SID, "[{\"value\": \"Approve\"}]");

      DataTable data = DemoTenant.Rows("SELECT DATA_PROPERTY, DATA_VALUE FROM INSTANCE_DATA WHERE ITASK_RECIPIENT_GUID = @g", "@g", DbType.Guid, irt.SID);
      Assert.Equal(new object[] { "Approval", "Approve" }, Assert.Single(data.Rows.Cast<DataRow>()).ItemArray);
      Assert.Equal(TaskState.Completed, OnlyTask(token, instance.SID).TaskState);
      Assert.Equal(TaskState.Completed, new InstanceTask.InstanceTaskService(token).Select(irt.InstanceTaskSID).TaskState);
      Assert.Equal(new object[] { "Completed", "Approved " + marker }, Request(instance.SID));
    }

    // MelreTix.Service CancelRequest: the request cancelled with its milestone, then its open tasks ended
    // (InstanceService.CancelAllOutstandingTasks of InstanceTaskService.SelectOpen).
    [Fact]
    public void CancellingARequestCancelsItAndEndsItsOpenTasks()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Cancel");
      ContactProfile approver = Engine.NewContact(token, marker.Replace("Cancel", "Approver"));
      DesignedProcess design = ApprovalProcess(token, marker, approver, out _);
      design.Publish();
      Instance started = Engine.Start(token, design.Process, marker, out _);

      var service = new Instance.InstanceService(token);
      Instance request = service.Select(started.SID);
      request.EndDate = DateTime.UtcNow;
      request.State = InstanceState.Cancelled;
      request.LastMilestone = "Cancelled By " + (request.Requester.SID == token.UserID ? "Requester" : "Client");
      request.LastMilestoneDate = DateTime.UtcNow;
      service.UpdateMilestone(request.SID, request.LastMilestone);
      service.Update(request);
      service.CancelAllOutstandingTasks(new InstanceTask.InstanceTaskService(token).SelectOpen(request.SID));

      Assert.Equal(new object[] { "Cancelled", request.LastMilestone }, Request(request.SID));
      InstanceRecipientTask irt = OnlyTask(token, request.SID);
      Assert.Equal(TaskState.Cancelled, irt.TaskState);
      Assert.NotEqual(DateTime.MinValue, irt.EndDate);
      Assert.All(new InstanceTask.InstanceTaskService(token).List(request.SID).Where(t => t.BaseTask.SID == irt.TaskSID),
        t => Assert.Equal(TaskState.Cancelled, t.TaskState));
      Assert.Empty(new InstanceTask.InstanceTaskService(token).SelectOpen(request.SID));
      // Reading the request's milestone (Instance.LastMilestone) outside ASP.NET must leave the
      // program's settings readable: on Mono, System.Web's HttpUtility swaps in the web configuration.
      Assert.Equal("6380", System.Configuration.ConfigurationManager.AppSettings["redis_port"]);
    }

    // MelreTix.Service ReassignTask: the task leaves its recipient (Reassigned) and a new task of the same
    // instance task is given to the other user, who is mailed the task's notification.
    [Fact]
    public void ReassigningATaskGivesItToTheOtherUserAndMailsThem()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Reassign");
      ContactProfile approver = Engine.NewContact(token, marker.Replace("Reassign", "Approver"));
      ContactProfile other = Engine.NewContact(token, marker.Replace("Reassign", "Other"));
      DesignedProcess design = ApprovalProcess(token, marker, approver, out Task approve);
      design.Publish();
      Instance instance = Engine.Start(token, design.Process, marker, out _);
      var service = new InstanceRecipientTask.InstanceRecipientTaskService(token);

      service.Reassign(service.Select(OnlyTask(token, instance.SID).SID), other.SID);

      List<InstanceRecipientTask> tasks = service.ListFromInstance(instance.SID);
      Assert.Equal(new[] { approver.SID + " Reassigned", other.SID + " Initialized" }.OrderBy(s => s),
        tasks.Select(t => t.UserSID + " " + t.TaskState).OrderBy(s => s));
      Assert.NotEqual(DateTime.MinValue, tasks.Single(t => t.UserSID == approver.SID).EndDate);
      InstanceRecipientTask given = tasks.Single(t => t.UserSID == other.SID);
      Assert.Equal(new object[] { approve.SID, approver.SID }, new object[] { given.TaskSID, given.OriginalUserSID });
      // The approver was mailed the same notification when the task was first assigned.
      Assert.Contains("Approve " + marker, MailTo(other.Email, marker).Subject);
    }

    // A Sequential task's second recipient waits (Queued) behind the first; reassigned, the task
    // the other user gets still waits, so the order is kept.
    [Fact]
    public void ReassigningAQueuedTaskOfASequentialTaskKeepsItQueued()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Queued");
      ContactProfile approver = Engine.NewContact(token, marker.Replace("Queued", "Approver"));
      ContactProfile second = Engine.NewContact(token, marker.Replace("Queued", "Second"));
      ContactProfile other = Engine.NewContact(token, marker.Replace("Queued", "Other"));
      DesignedProcess design = ApprovalProcess(token, marker, approver, out Task approve);
      GroupMember next = DesignedProcess.User(second);
      next.Ordinal = 1;
      design.AddRecipients(approve, next);
      new Task.TaskService(token).UpdateRecipientProcessing("Sequential", approve.SID);
      design.Publish();
      Instance instance = Engine.Start(token, design.Process, marker, out _);
      var service = new InstanceRecipientTask.InstanceRecipientTaskService(token);
      InstanceRecipientTask queued = service.ListFromInstance(instance.SID).Single(t => t.UserSID == second.SID);
      Assert.Equal(TaskState.Queued, queued.TaskState);

      service.Reassign(service.Select(queued.SID), other.SID);

      Assert.Equal(new[] { approver.SID + " Initialized", other.SID + " Queued", second.SID + " Reassigned" }.OrderBy(s => s),
        service.ListFromInstance(instance.SID).Select(t => t.UserSID + " " + t.TaskState).OrderBy(s => s));
    }

    // A child request launched from a task (LaunchRequest: iapi.launchrequest, then
    // iapi.evaluateinstance), with TaskCompletesWhen 1: the parent's task stays open while the child
    // runs, and completes when the child request completes (NotifyParentsChildrenAndTaskOfCompletion
    // runs the task's script_completetaskafterprocess).
    [Fact]
    public void TheParentsLaunchTaskCompletesWhenTheChildRequestCompletes()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Child");
      ContactProfile approver = Engine.NewContact(token, marker.Replace("Child", "Approver"));
      DesignedProcess child = ApprovalProcess(token, marker, approver, out _);
      child.Publish();
      var parent = new DesignedProcess(token, "Parent " + marker);
      Task launch = parent.AddTask("Launch " + marker, LaunchRequestType, parent.Start);
      parent.Connect(launch, parent.End);
      Engine.Settings(token, launch, ("PostGeneralSettings", new[] { new object[] { "ProcessSID", child.Process.SID }, new object[] { "RequestName", "Child request " + marker } }),
        ("PostPermissionSettings", new[] { new object[] { "TaskCompletesWhen", "1" } }));
      parent.Publish();

      Instance request = Engine.Start(token, parent.Process, "Parent " + marker, out _);

      InstanceRecipientTask launched = OnlyTask(token, request.SID);
      Assert.Equal(new object[] { launch.SID, TaskState.Started }, new object[] { launched.TaskSID, launched.TaskState });
      DataTable children = DemoTenant.Rows("SELECT INSTANCE_GUID, INSTANCE_NAME, PARENT_IRT_GUID FROM INSTANCE WHERE PARENT_INSTANCE_GUID = @g", "@g", DbType.Guid, request.SID);
      DataRow row = Assert.Single(children.Rows.Cast<DataRow>());
      Assert.Equal(new object[] { "Child request " + marker, launched.SID }, new object[] { row["INSTANCE_NAME"], BaseObject.ParseGuid(row["PARENT_IRT_GUID"]) });
      string childSid = BaseObject.ParseGuid(row["INSTANCE_GUID"]);
      InstanceRecipientTask approval = OnlyTask(token, childSid);
      Assert.Equal(approver.SID, approval.UserSID);

      CompleteTask(token, approval.SID, "[{\"value\": \"Approve\"}]");

      Assert.Equal("Completed", Request(childSid)[0]);
      Assert.Equal(TaskState.Completed, OnlyTask(token, request.SID).TaskState);
      // ... and the parent request moves on past it, to its end.
      Assert.Equal(TaskState.Completed, new InstanceTask.InstanceTaskService(token).Select(launched.InstanceTaskSID).TaskState);
      Assert.Equal("Completed", Request(request.SID)[0]);
    }
  }
}
