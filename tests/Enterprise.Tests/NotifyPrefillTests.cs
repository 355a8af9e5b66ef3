using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Threading;
using MimeKit;
using Newtonsoft.Json;
using Obvetro.Workflow.AppService;
using StackExchange.Redis;
using Xunit;

namespace Enterprise.Tests
{
  // E7 notifications (assignment mails filled from the request, EMAIL_HISTORY, the Redis publishes) and
  // E8 prefills, on requests started by a signed-in requester from a DesignedProcess.
  public class NotifyPrefillTests
  {
    // A new contact, signed in as MelreTix.Service's log-in does.
    private static Token SignIn(Token token, string name, out ContactProfile contact)
    {
      contact = Engine.NewContact(token, name);
      return Engine.SignIn(contact);
    }

    // MelreTix.Service SaveTaskNotification: the task's mail settings and text as the notification editor posts them.
    private static void SaveNotification(Token token, Task task, string subject, string body, bool notifyPreviousCompleter)
    {
      new Task.TaskService(token).UpdateTaskNotification(new object[][] { new object[] { "SID", task.SID },
        new object[] { "NotifySubj", subject }, new object[] { "NotifyBody", body }, new object[] { "EmailFormat", "HTML" },
        new object[] { "SendEmail", true }, new object[] { "NotifyPreviousTaskCompleter", notifyPreviousCompleter } });
    }

    private static void WaitFor(Func<bool> condition)
    {
      for (int i = 0; i < 40 && !condition(); i++)
        Thread.Sleep(250);
    }

    [Fact]
    public void AssignmentMailsAreFilledFromTheRequestLoggedAndPublishedAndTheCompletionIsPublished()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Notify");
      Token requesterToken = SignIn(token, marker.Replace("Notify", "Requester"), out ContactProfile requester);
      Token approverToken = SignIn(token, marker.Replace("Notify", "Approver"), out ContactProfile approver);
      var design = new DesignedProcess(token, marker);
      Task approve = design.AddTask("Approve " + marker, DesignedProcess.ApprovalType, design.Start);
      Task confirm = design.AddTask("Confirm " + marker, DesignedProcess.ApprovalType, design.Start);
      design.Connect(approve, design.End);
      design.AddRecipients(approve, DesignedProcess.User(approver));
      design.AddRecipients(confirm, DesignedProcess.User(requester));
      const string subject = "<pf prefill=\"Request|Name\" /> waits for <pf prefill=\"Current Task|RecipientName\" />";
      const string body = "<pf prefill=\"Current Task|Name\" /> of <pf prefill=\"Requester|Email\" />";
      SaveNotification(token, approve, subject, body, false);
      // The confirmation keeps the text of emailtemplates/_default.xml, given to the task at its insert, as
      // the editor posts it back; the requester completes the start task, and a next task of its own is
      // mailed to it only with NotifyPreviousTaskCompleter.
      Task stored = new Task.TaskService(token).Select(confirm.SID)[0];
      SaveNotification(token, confirm, stored.NotifySubj, stored.NotifyBody, true);
      design.Publish();

      var published = new ConcurrentQueue<Tuple<string, string>>();
      using (ConnectionMultiplexer redis = ConnectionMultiplexer.Connect("127.0.0.1:6380"))
      {
        redis.GetSubscriber().Subscribe(RedisChannel.Pattern("demo.*"), (c, m) => published.Enqueue(Tuple.Create((string)c, (string)m)));
        Instance instance = Engine.Start(requesterToken, design.Process, marker, out InstanceRecipientTaskList next);
        Func<string, Tuple<string, string>[]> of = channel => published.Where(p => p.Item1 == channel && p.Item2.IndexOf(instance.SID, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        Func<string, int> count = channel => of(channel).Length;

        MimeMessage toApprover = SmtpSink.Find(marker + " waits for " + approver.NameFirst);
        Assert.Equal(new[] { approver.Email }, toApprover.To.Mailboxes.Select(m => m.Address));
        Assert.Contains("Approve " + marker + " of " + requester.Email, toApprover.HtmlBody);
        DataRow row = SmtpSink.History(toApprover.Subject);
        Assert.Equal(new object[] { approver.Email, "True", DBNull.Value }, new[] { row["EMAIL_TO"], row["SUCCESS"], row["ERROR_MESSAGE"] });
        MimeMessage toRequester = SmtpSink.Find("Task waiting: Confirm " + marker);
        Assert.Equal(new[] { requester.Email }, toRequester.To.Mailboxes.Select(m => m.Address));
        Assert.Contains("The task Confirm " + marker + " of the request " + marker + " is waiting for you.", toRequester.HtmlBody);
        Assert.Equal(confirm.SID, Assert.Single(next).BaseTask.SID);

        WaitFor(() => count("demo.task.notifications") == 2 && count("demo.instance.updates") == 1);
        Assert.Equal(new[] { 2, 1 }, new[] { count("demo.task.notifications"), count("demo.instance.updates") });

        // The approver completes the approval as its plug-in does (iapi.taskstatus = _.CompleteTask()): the
        // approval, then the end task are completed and published, and the request is completed.
        var irtService = new InstanceRecipientTask.InstanceRecipientTaskService(approverToken);
        InstanceRecipientTask approval = irtService.Select(irtService.ListFromInstance(instance.SID).Single(t => t.TaskSID == approve.SID).SID);
        new TaskEngine(approverToken).ExecuteCoreServiceAction(approval, "iapi.taskstatus", "Completed", "SET");
        string completions = "demo." + BaseService.GetMachineName() + ".task.completions";
        WaitFor(() => count(completions) == 2);
        Assert.Equal(new[] { approve.SID, design.End.SID }.OrderBy(s => s), of(completions).Select(p => (string)Newtonsoft.Json.Linq.JObject.Parse(p.Item2)["taskSid"]).OrderBy(s => s));
        Assert.Equal("Completed", DemoTenant.Rows("SELECT INSTANCE_STATE FROM INSTANCE WHERE INSTANCE_GUID = @g", "@g", DbType.Guid, instance.SID).Rows[0][0]);
      }
    }

    [Fact]
    public void AQuestionIsPrefilledFromAnEarlierTasksAnswerAndFromTheRequestersContact()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Prefill");
      Token requesterToken = SignIn(token, marker.Replace("Prefill", "Requester"), out ContactProfile requester);
      Token approverToken = SignIn(token, marker.Replace("Prefill", "Approver"), out ContactProfile approver);
      var design = new DesignedProcess(token, marker);
      Task approve = design.AddTask("Approve " + marker, DesignedProcess.ApprovalType, design.Start);
      Task review = design.AddTask("Review " + marker, DesignedProcess.ApprovalType, design.Start);
      design.AddRecipients(approve, DesignedProcess.User(approver));
      design.AddRecipients(review, DesignedProcess.User(approver));
      // The review's plug-in configuration (iapi.configdata SET): its questions' prefills, and where they
      // come from ("1": the prefills as listed).
      var prefills = new[] {
        new TaskPrefill { ClientID = "decision", ParameterName = "decision", PrefillType = "Task Input", TaskSID = approve.SID, PrefillField = "Approval" },
        new TaskPrefill { ClientID = "email", ParameterName = "email", PrefillType = "Requester", PrefillField = "Email" } };
      new TaskEngine(token).UpdateTaskConfig(review.SID, review.PlugInID,
        new[] { new object[] { "PrefillParams", "PrefillByPriority" }, new object[] { JsonConvert.SerializeObject(prefills), "1" } });
      design.Publish();
      Instance instance = Engine.Start(requesterToken, design.Process, marker, out _);

      // The approver answers the approval as its plug-in's script_restpost does: the answer stored as
      // runtime data, then the task completed.
      var irtService = new InstanceRecipientTask.InstanceRecipientTaskService(approverToken);
      InstanceRecipientTaskList irts = irtService.ListFromInstance(instance.SID);
      InstanceRecipientTask approval = irtService.Select(irts.Single(t => t.TaskSID == approve.SID).SID);
      var engine = new TaskEngine(approverToken);
      engine.ExecuteCoreServiceAction(approval, "iapi.runtimedata",
        new[] { new object[] { "Label", "Property", "Value" }, new object[] { "Approval", "Approval", "Approved " + marker } }, "SET");
      engine.ExecuteCoreServiceAction(approval, "iapi.taskstatus", "Completed", "SET");

      // MelreTix.Service GetTaskPrefillValuesByPriority, as the review's form opens.
      PrefillValue[] values = new TaskEngine(approverToken).GetTaskPrefillValuesByPriority(review.SID, irts.Single(t => t.TaskSID == review.SID).SID, null, null);
      Assert.Equal(new object[] { "decision", "Approved " + marker, "email", requester.Email }, values.SelectMany(v => new[] { v.ClientID, v.Value }));
    }
  }
}
