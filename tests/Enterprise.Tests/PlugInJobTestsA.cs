using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using Obvetro.ObjConversionService;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // Task plug-ins doing their jobs as tasks of requests started from a DesignedProcess,
  // configured through the task's settings as the design operations store them (iapi.configdata SET:
  // TaskEngine.UpdateTaskConfig), run through their templates by the engine (system tasks:
  // script_systemexecute during Evaluate) or by the task inbox as MelreTix.Service runs it (script_restdiscover when a
  // task is opened, script_restpost when it is completed).
  public class PlugInJobTestsA
  {
    private const string MilestoneType = "00d7a8be-94e0-4795-911c-a86b118e0bb4";
    private const string GeneralNotificationType = "5ff9c103-405e-4a30-82be-35baadc8675f";
    private const string OpenUrlType = "c32b17e2-5aab-4ae0-8667-7169fb2cab34";
    private const string DataReceiverType = "c75ecd51-00de-4390-a355-8f71ce55a893";
    private const string UserProfileType = "c2395aa9-ff66-48a3-985d-925093a59731";
    private const string CommandLineRunnerType = "374f2041-7099-4c6d-b8db-d6f1d0248014";
    private const string DynamicNotificationType = "b9a3ff29-93e7-4de4-b5cd-3f6fbf3407a0";
    private const string FormNotificationType = "a89e203e-6ef9-4f9f-bc06-b9ec425015ba";

    // A new contact, signed in as MelreTix.Service's log-in does (Engine.NewContact's password is "x").
    private static Token SignIn(Token token, string name, out ContactProfile contact)
    {
      contact = Engine.NewContact(token, name);
      return Engine.SignIn(contact);
    }

    // The task's plug-in settings as its configuration scripts store them (iapi.configdata SET): a header
    // row of setting names, then rows of values.
    private static void Configure(Token token, Task task, params object[][] rows)
    {
      new TaskEngine(token).UpdateTaskConfig(task.SID, task.PlugInID, rows);
    }

    // MelreTix.Service SaveTaskNotification: the task's mail text and settings as the notification editor posts them.
    private static void SaveNotification(Token token, Task task, string subject, string body)
    {
      new Task.TaskService(token).UpdateTaskNotification(new object[][] { new object[] { "SID", task.SID },
        new object[] { "NotifySubj", subject }, new object[] { "NotifyBody", body }, new object[] { "EmailFormat", "HTML" },
        new object[] { "SendEmail", true }, new object[] { "NotifyPreviousTaskCompleter", false } });
    }


    // A recipient answers a task as its plug-in's script_restpost does: the answers stored as the task's
    // runtime data (a header row of column names, then a row per answer), then the task completed, which
    // evaluates the request (iapi.taskstatus).
    private static void Answer(Token recipient, InstanceRecipientTask assigned, object[][] rows)
    {
      InstanceRecipientTask task = new InstanceRecipientTask.InstanceRecipientTaskService(recipient).Select(assigned.SID);
      var engine = new TaskEngine(recipient);
      engine.ExecuteCoreServiceAction(task, "iapi.runtimedata", rows, "SET");
      engine.ExecuteCoreServiceAction(task, "iapi.taskstatus", "Completed", "SET");
    }

    // Answers by name: (property, value) pairs.
    private static object[][] Named(params string[] propertyValues)
    {
      var rows = new List<object[]> { new object[] { "Label", "Property", "Value" } };
      for (int i = 0; i < propertyValues.Length; i += 2)
        rows.Add(new object[] { propertyValues[i], propertyValues[i], propertyValues[i + 1] });
      return rows.ToArray();
    }

    // A form's answers as a form task stores them: a row per question (its SID, client id, label, value).
    private static object[][] FormAnswers(Obvetro.Workflow.AppService.FormBuilder.Question[] questions, params string[] values)
    {
      return new[] { new object[] { "DataSID", "DataClientID", "Label", "Property", "Value", "QuestionType" } }
        .Concat(questions.Select((q, i) => new object[] { q.SID, q.ClientID, q.Label, q.ClientID, values[i], "ShortText" })).ToArray();
    }

    // A form with short-text questions, as the form builder stores it (FormService.Insert, then each question).
    private static Obvetro.Workflow.AppService.FormBuilder.Question[] NewForm(Token token, string marker, params string[] labels)
    {
      var form = new Obvetro.Workflow.AppService.FormBuilder.Form(token) { Name = marker + " form" };
      new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(token).Insert(form);
      var service = new Obvetro.Workflow.AppService.FormBuilder.Question.QuestionService(token);
      return labels.Select((label, i) =>
      {
        var question = new Obvetro.Workflow.AppService.FormBuilder.Question(token) { FormSID = form.SID, Label = label, ClientID = "q" + i,
          QuestionType = Obvetro.Workflow.AppService.FormBuilder.QuestionType.ShortText, Ordinal = i + 1, Page = 1 };
        service.Insert(question, false);
        return question;
      }).ToArray();
    }

    private static InstanceRecipientTask Assigned(Token token, Instance instance, Task task)
    {
      return new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instance.SID).Single(t => t.TaskSID == task.SID);
    }

    // MelreTix.Service GetRecipientTaskDetail as the recipient opens the task: Select, then the task's script_restdiscover.
    private static object Discover(Token recipient, InstanceRecipientTask assigned)
    {
      InstanceRecipientTask task = new InstanceRecipientTask.InstanceRecipientTaskService(recipient).Select(assigned.SID);
      return new TaskEngine(recipient).ExecTaskInEngine(task, new[] { new object[] { "script_restdiscover", null } }, TaskAction.Execute);
    }

    // MelreTix.Service CompleteTask as the recipient: Select, Open, then the task's script_restpost with the posted JSON.
    private static object Complete(Token recipient, InstanceRecipientTask assigned, string json)
    {
      object posted = new StreamMessageConverter().ConvertStreamMessageToDictionary(new MemoryStream(Encoding.UTF8.GetBytes(json)));
      var service = new InstanceRecipientTask.InstanceRecipientTaskService(recipient);
      InstanceRecipientTask task = service.Select(assigned.SID);
      service.Open(task.SID);
      return new TaskEngine(recipient).ExecTaskInEngine(task, new[] { new object[] { "script_restpost", posted } }, TaskAction.Execute);
    }

    private static DataRow Request(Instance instance)
    {
      return DemoTenant.Rows("SELECT INSTANCE_STATE, LAST_MILESTONE, CLIENT_GUID FROM INSTANCE WHERE INSTANCE_GUID = @g", "@g", DbType.Guid, instance.SID).Rows[0];
    }

    // The request's answers (INSTANCE_DATA) stored by one task's recipient tasks, by label.
    private static Dictionary<string, string> Answers(Token token, Instance instance, Task task)
    {
      string[] irts = new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instance.SID).Where(t => t.TaskSID == task.SID).Select(t => t.SID).ToArray();
      return new InstanceTaskData.InstanceTaskDataService(token).List(instance.SID).Where(d => irts.Contains(d.InstanceRecipTaskSID))
        .GroupBy(d => d.Label ?? d.Property).ToDictionary(g => g.Key, g => g.First().Value);
    }

    // Milestone: with no recipients the engine runs it (script_systemexecute) and the request gets the
    // first configured milestone; with a recipient, the milestone the recipient picks (script_restpost).
    [Fact]
    public void MilestoneTasksGiveTheRequestTheFirstMilestoneWhenRunBySystemAndThePickedOneWhenChosen()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Milestone");
      Token chooserToken = SignIn(token, marker.Replace("Milestone", "Chooser"), out ContactProfile chooser);
      var design = new DesignedProcess(token, marker);
      Task kickoff = design.AddTask("Kickoff", MilestoneType, design.Start);
      Task phase = design.AddTask("Phase", MilestoneType, design.Start);
      design.Connect(kickoff, design.End);
      design.Connect(phase, design.End);
      design.AddRecipients(phase, DesignedProcess.User(chooser));
      foreach (Task t in new[] { kickoff, phase })
        Configure(token, t, new object[] { "Milestone" }, new object[] { "Design" }, new object[] { "Build" }, new object[] { "Ship" });
      design.Publish();

      Instance instance = Engine.Start(token, design.Process, marker, out _);
      Assert.Equal(TaskState.Completed, Assigned(token, instance, kickoff).TaskState);
      Assert.Equal("Design", Request(instance)["LAST_MILESTONE"]);

      InstanceRecipientTask choice = Assigned(token, instance, phase);
      Assert.Equal(new[] { "Value", "Design", "Build", "Ship" }, ((IEnumerable<object[]>)Discover(chooserToken, choice)).Select(r => r[0]));
      Complete(chooserToken, choice, "[{\"milestone\":\"Build\"}]");

      Assert.Equal(new object[] { "Completed", "Build" }, new[] { Request(instance)["INSTANCE_STATE"], Request(instance)["LAST_MILESTONE"] });
      Assert.Equal("Build", Answers(token, instance, phase)["Milestone"]);
    }

    // GeneralNotification: the engine mails the task's recipients its notification (the text saved for
    // the task, which needs the notification row a task insert makes for this SystemWithNotification type)
    // and completes the task without waiting for them.
    [Fact]
    public void AGeneralNotificationMailsItsRecipientsAndCompletes()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Notice");
      ContactProfile reader = Engine.NewContact(token, marker.Replace("Notice", "Reader"));
      var design = new DesignedProcess(token, marker);
      Task notice = design.AddTask("Notice", GeneralNotificationType, design.Start);
      design.Connect(notice, design.End);
      design.AddRecipients(notice, DesignedProcess.User(reader));
      SaveNotification(token, notice, "Notice " + marker, "<pf prefill=\"Request|Name\" /> has started.");
      design.Publish();

      Instance instance = Engine.Start(token, design.Process, marker, out _);

      MimeMessage mail = SmtpSink.Find("Notice " + marker);
      Assert.Equal(new[] { reader.Email }, mail.To.Mailboxes.Select(m => m.Address));
      Assert.Contains(marker + " has started.", mail.HtmlBody);
      Assert.Equal(TaskState.Completed, Assigned(token, instance, notice).TaskState);
      Assert.Equal("Completed", Request(instance)["INSTANCE_STATE"]);
    }

    // OpenURL: the URL the recipient's client opens (script_restdiscover) and the one stored when the
    // task is completed (script_restpost) carry the mapped value URL-encoded for {Param}, raw for {!Param}.
    [Fact]
    public void AnOpenUrlTaskBuildsItsUrlWithTheParameterEncodedAndRaw()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Url");
      Token visitorToken = SignIn(token, marker.Replace("Url", "Visitor"), out ContactProfile visitor);
      var design = new DesignedProcess(token, marker);
      Task open = design.AddTask("Open", OpenUrlType, design.Start);
      design.Connect(open, design.End);
      design.AddRecipients(open, DesignedProcess.User(visitor));
      Configure(token, open, new object[] { "URL", "URLName", "OpenNewWindow", "AutoLaunch", "ParameterName", "PrefillType", "PrefillField" },
        new object[] { "https://example.test/find?q={Term}&raw={!Term}", "Finder", "Yes", "No", "Term", "Fixed Value", "a b&c/d" });
      design.Publish();
      Instance instance = Engine.Start(token, design.Process, marker, out _);
      const string url = "https://example.test/find?q=a%20b%26c%2Fd&raw=a b&c/d";

      Dictionary<string, object> settings = ((object[][])Discover(visitorToken, Assigned(token, instance, open))).ToDictionary(r => (string)r[0], r => r[1]);
      Assert.Equal(new object[] { url, "Yes", "No", "Finder" }, new[] { settings["URL"], settings["OpenNewWindow"], settings["AutoLaunch"], settings["URLName"] });
      // Encoding the value leaves the program's settings readable (System.Web's encoder, on Mono, swaps in
      // the web configuration for the whole process).
      Assert.Equal("6380", System.Configuration.ConfigurationManager.AppSettings["redis_port"]);

      Complete(visitorToken, Assigned(token, instance, open), "[{}]");
      Assert.Equal(url, Answers(token, instance, open)["URL"]);
      Assert.Equal(TaskState.Completed, Assigned(token, instance, open).TaskState);
      Assert.Equal("Completed", Request(instance)["INSTANCE_STATE"]);
    }

    // DataReceiver: its one setting, stored as the designer stores it, is what the plug-in reads in the
    // engine when the waiting task is opened.
    [Fact]
    public void ADataReceiverReadsItsStoredSettingInTheEngine()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Receiver");
      Token ownerToken = SignIn(token, marker.Replace("Receiver", "Owner"), out ContactProfile owner);
      var design = new DesignedProcess(token, marker);
      Task receive = design.AddTask("Receive", DataReceiverType, design.Start);
      design.Connect(receive, design.End);
      design.AddRecipients(receive, DesignedProcess.User(owner));
      Configure(token, receive, new object[] { "ReceiverType" }, new object[] { "Form" });
      design.Publish();

      Instance instance = Engine.Start(token, design.Process, marker, out _);

      InstanceRecipientTask waiting = Assigned(token, instance, receive);
      Assert.Equal(TaskState.Initialized, waiting.TaskState);
      Assert.Equal(new[] { new object[] { "ReceiverType", "Form" } }, (IEnumerable<object[]>)Discover(ownerToken, waiting));
    }

    // CommandLineRunner as the engine runs it: a process on this machine with the mapped value
    // substituted in its arguments.
    private static Instance RunCommand(Token token, string marker, string command, out Task run)
    {
      var design = new DesignedProcess(token, marker);
      run = design.AddTask("Run", CommandLineRunnerType, design.Start);
      design.Connect(run, design.End);
      Configure(token, run, new object[] { "Command", "Arguments", "CaptureOutput", "ParameterName", "PrefillType", "PrefillField" },
        new object[] { command, "-n started by %WHO%", "Yes", "%WHO%", "Requester", "UserName" });
      design.Publish();
      Token requester = SignIn(token, marker.Replace("Command", "Runner"), out ContactProfile runner);
      return Engine.Start(requester, design.Process, marker, out _);
    }

    // 006: the command's output is captured into the task's data and the task completes; a command that
    // cannot run leaves its error there and the task Failed, the request waiting.
    [Fact]
    public void ACommandLineRunnerCapturesTheOutputOfItsCommandAndFailsWhenTheCommandCannotRun()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Command");
      Instance instance = RunCommand(token, marker, "/bin/echo", out Task run);

      string user = marker.Replace("Command", "Runner").Replace(" ", "");
      Dictionary<string, string> data = Answers(token, instance, run);
      Assert.Equal(new[] { "/bin/echo -n started by " + user, "started by " + user }, new[] { data["Command"], data["Output"] });
      Assert.Equal(TaskState.Completed, Assigned(token, instance, run).TaskState);
      Assert.Equal("Completed", Request(instance)["INSTANCE_STATE"]);

      marker = DemoTenant.Unique("Command");
      instance = RunCommand(token, marker, "/nonexistent/command", out run);

      data = Answers(token, instance, run);
      Assert.Equal("/nonexistent/command -n started by " + marker.Replace("Command", "Runner").Replace(" ", ""), data["Command"]);
      Assert.False(data.ContainsKey("Output"));
      Assert.NotEmpty(data["Error"]);
      Assert.Equal(TaskState.Failed, Assigned(token, instance, run).TaskState);
      Assert.Equal("Started", Request(instance)["INSTANCE_STATE"]);
    }

    // UserProfile's settings as its SaveSettings lays them out: the task settings on the first row,
    // one (profile field, answer of the form task) mapping per row.
    private static object[][] ProfileSettings(string completerOf, bool insert, bool makeOwner, string group, Task form, params string[] fieldAnswer)
    {
      var rows = new List<object[]> { new object[] { "CompleterOfTask", "UserInsert", "MakeOwner", "AddToGroup", "ParameterName", "Prefill Field Type", "Prefill Task", "Prefill Field" } };
      for (int i = 0; i < fieldAnswer.Length; i += 2)
        rows.Add(i == 0
          ? new object[] { completerOf, insert ? "True" : null, makeOwner ? "True" : null, group, fieldAnswer[i], "Task Input", form.SID, fieldAnswer[i + 1] }
          : new object[] { null, null, null, null, fieldAnswer[i], "Task Input", form.SID, fieldAnswer[i + 1] });
      return rows.ToArray();
    }

    // 005: from the answers of a form, one UserProfile task creates a profile, makes it the request's
    // client and adds it to a group; the next updates the profile of the form's completer.
    [Fact]
    public void UserProfileTasksCreateAProfileFromAnswersMakeItOwnerAddItToAGroupAndUpdateTheCompleter()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Profile");
      string id = marker.Split(' ')[1];
      Token applicantToken = SignIn(token, "Applicant" + id, out ContactProfile applicant);
      var groups = new Group.GroupService(token);
      var group = new Group(token) { Name = marker + " group" };
      groups.Insert(group);
      var design = new DesignedProcess(token, marker);
      Task form = design.AddTask("Form", DesignedProcess.ApprovalType, design.Start);
      Task create = design.AddTask("Create profile", UserProfileType, form);
      Task update = design.AddTask("Update profile", UserProfileType, create);
      Engine.WhenCompleted(token, create);
      Engine.WhenCompleted(token, update);
      design.Connect(update, design.End);
      design.AddRecipients(form, DesignedProcess.User(applicant));
      Configure(token, create, ProfileSettings(null, true, true, group.SID, form,
        "UserName", "login", "NameFirst", "first", "NameLast", "last", "Email", "mail", "Password", "secret"));
      // The department is mapped but left blank on the form, which must not stop the update.
      Configure(token, update, ProfileSettings(form.SID, false, false, null, form, "Phone", "phone", "Department", "department"));
      design.Publish();
      Instance instance = Engine.Start(token, design.Process, marker, out _);

      Answer(applicantToken, Assigned(token, instance, form), Named("login", "Hired" + id, "first", "Hired", "last", "Person" + id,
        "mail", "hired" + id + "@example.test", "secret", "s3cret", "phone", "555-" + id));

      var contacts = new Contact.ContactService(token);
      string client = BaseObject.ParseGuid(Request(instance)["CLIENT_GUID"]);
      var hired = (ContactProfile)contacts.SelectDetail(client)[0];
      Assert.Equal(new[] { "Hired" + id, "Hired", "Person" + id, "hired" + id + "@example.test" }, new[] { hired.UserName, hired.NameFirst, hired.NameLast, hired.Email });
      Assert.Contains(groups.MemberList(group.SID), m => m.SID == client);
      Assert.Equal("555-" + id, ((ContactProfile)contacts.SelectDetail(applicant.SID)[0]).Phone);
      Assert.Equal(hired.Name, Answers(token, instance, create)["User Updated"]);
      Assert.Equal(new[] { TaskState.Completed, TaskState.Completed }, new[] { Assigned(token, instance, create).TaskState, Assigned(token, instance, update).TaskState });
      Assert.Equal("Completed", Request(instance)["INSTANCE_STATE"]);
    }

    // DynamicNotification's settings as its configuration screens post them: the general settings, then
    // every question of the form with the role picked for it: none for the name on the first row, which must
    // not hide the role of the e-mail question on the next.
    private static void NotificationSettings(Token token, Task task, Task form, Obvetro.Workflow.AppService.FormBuilder.Question[] questions, params object[] settings)
    {
      var general = new List<object[]> { new object[] { "FormForEmails", form.SID }, new object[] { "SingleEmail", "No" }, new object[] { "EmailFailure", "Any Address" } };
      for (int i = 0; i < settings.Length; i += 2)
        general.Add(new[] { settings[i], settings[i + 1] });
      Engine.Settings(token, task, ("PostGeneralSettings", general.ToArray()),
        ("PostSelectedQuestions", new[] { new object[] { null, questions[0].SID }, new object[] { "Yes", questions[1].SID } }));
    }

    // 017: each Dynamic Notification mails its task's notification to the address answered on the form,
    // one with the requester in copy and a fixed sender, the other with a fixed copy and the requester as
    // sender; what was sent is recorded in the task's data.
    [Fact]
    public void DynamicNotificationsMailTheAnsweredAddressWithTheRequesterAndFixedAddresses()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Dynamic");
      string id = marker.Split(' ')[1];
      Token requesterToken = SignIn(token, "Requester" + id, out ContactProfile requester);
      Token fillerToken = SignIn(token, "Filler" + id, out ContactProfile filler);
      Obvetro.Workflow.AppService.FormBuilder.Question[] questions = NewForm(token, marker, "Customer name", "Customer e-mail");
      var design = new DesignedProcess(token, marker);
      Task form = design.AddTask("Form", DesignedProcess.ApprovalType, design.Start);
      design.AddRecipients(form, DesignedProcess.User(filler));
      Configure(token, form, new object[] { "Form ID" }, new object[] { questions[0].FormSID });
      Task notify = design.AddTask("Notify", DynamicNotificationType, form);
      Task copy = design.AddTask("Copy", DynamicNotificationType, form);
      foreach (Task t in new[] { notify, copy })
      {
        Engine.WhenCompleted(token, t);
        design.Connect(t, design.End);
        SaveNotification(token, t, t.Name + " " + marker, "<pf prefill=\"Request|Name\" /> was filled in.");
      }
      string desk = "desk" + id + "@example.test", audit = "audit" + id + "@example.test", customer = "customer" + id + "@example.test";
      NotificationSettings(token, notify, form, questions, "EmailFromOption", "FixedValue", "EmailFrom", desk, "EmailFromName", "Help Desk",
        "EmailCCOption", "Requester");
      NotificationSettings(token, copy, form, questions, "EmailFromOption", "Requester", "EmailCCOption", "FixedValue", "EmailCC", audit);
      design.Publish();
      Instance instance = Engine.Start(requesterToken, design.Process, marker, out _);

      Answer(fillerToken, Assigned(token, instance, form), FormAnswers(questions, "Customer " + id, customer));

      MimeMessage notified = SmtpSink.Find("Notify " + marker);
      Assert.Equal(new[] { customer, requester.Email, desk, "Help Desk" }, new[] { notified.To.Mailboxes.Single().Address, notified.Cc.Mailboxes.Single().Address,
        notified.From.Mailboxes.Single().Address, notified.From.Mailboxes.Single().Name });
      Assert.Contains(marker + " was filled in.", notified.HtmlBody);
      MimeMessage copied = SmtpSink.Find("Copy " + marker);
      Assert.Equal(new[] { customer, audit, requester.Email }, new[] { copied.To.Mailboxes.Single().Address, copied.Cc.Mailboxes.Single().Address,
        copied.From.Mailboxes.Single().Address });
      Assert.Equal("Email sent to all recipients: TO: " + customer + ";CC: " + requester.Email + ";FROM: " + desk, Answers(token, instance, notify)["Detail"]);
      Assert.Equal("Email sent to all recipients: TO: " + customer + ";CC: " + audit + ";FROM: " + requester.Email, Answers(token, instance, copy)["Detail"]);
      Assert.Equal("Completed", Request(instance)["INSTANCE_STATE"]);
    }

    // FormNotification: the form's answers and the request's comments, in the body made from
    // form_notification.xsl, mailed to the task's recipients.
    [Fact]
    public void AFormNotificationMailsTheFormsAnswersAndTheCommentsThroughItsStylesheet()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("FormMail");
      string id = marker.Split(' ')[1];
      Token fillerToken = SignIn(token, "Filler" + id, out ContactProfile filler);
      ContactProfile reader = Engine.NewContact(token, "Reader" + id);
      Obvetro.Workflow.AppService.FormBuilder.Question[] questions = NewForm(token, marker, "Customer name", "Order");
      var design = new DesignedProcess(token, marker);
      Task form = design.AddTask("Form", DesignedProcess.ApprovalType, design.Start);
      design.AddRecipients(form, DesignedProcess.User(filler));
      Configure(token, form, new object[] { "Form ID" }, new object[] { questions[0].FormSID });
      Task mail = design.AddTask("Mail the form", FormNotificationType, form);
      Engine.WhenCompleted(token, mail);
      design.Connect(mail, design.End);
      design.AddRecipients(mail, DesignedProcess.User(reader));
      Engine.Settings(token, mail, ("PostGeneralSettings", new[] { new object[] { "Subject", "Form of " + marker }, new object[] { "FormContainingData", form.SID },
        new object[] { "Format", "{Label}: {Value}" }, new object[] { "IncludeComments", "Yes" }, new object[] { "EmailFailure", "Any Address" }, new object[] { "Version", "7" } }));
      design.Publish();
      Instance instance = Engine.Start(token, design.Process, marker, out _);
      new Instance.InstanceService(fillerToken).InsertComment(new Instance.Comment { Subject = "Rush", Message = "Needed by Friday " + id }, instance.SID);

      Answer(fillerToken, Assigned(token, instance, form), FormAnswers(questions, "Customer " + id, "Two boxes"));

      MimeMessage mailed = SmtpSink.Find("Form of " + marker);
      Assert.Equal(new[] { reader.Email }, mailed.To.Mailboxes.Select(m => m.Address));
      string body = mailed.TextBody.Replace("\r\n", "\n");
      Assert.StartsWith("Request: " + marker + " (version 7)\n\nCustomer name: Customer " + id + "\nOrder: Two boxes\n", body);
      Assert.Contains("--- COMMENTS AND DISCUSSION ---\n\nSubject: Rush\nPosted By: " + filler.Name, body);
      Assert.Contains("Comment: Needed by Friday " + id, body);
      Assert.Equal("Email successfully sent", Answers(token, instance, mail)["Detail"]);
      Assert.Equal(TaskState.Completed, Assigned(token, instance, mail).TaskState);
      Assert.Equal("Completed", Request(instance)["INSTANCE_STATE"]);
    }
  }
}
