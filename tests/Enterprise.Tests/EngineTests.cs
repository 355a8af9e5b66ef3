using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // A process designed through Obvetro.Workflow.AppService's own services as the web service's design operations call them
  // (MelreTix.Service CreateProcess, CreateTask, SaveAdminGraph's AddTransition, AddRecipients, SaveProcessDetail),
  // then published, for the engine jobs (E1-E10) to start requests of.
  internal sealed class DesignedProcess
  {
    public const string ApprovalType = "3eb88f70-b41b-4764-9d5d-0de0752340e6";
    public const string CounterType = "d58a7b66-cb8a-4d11-96d6-87589cc850f0";

    private readonly Token _token;
    public Process Process;
    public Task Start;
    public Task End;

    public DesignedProcess(Token token, string name)
    {
      _token = token;
      var category = new Category(token) { Name = DemoTenant.Unique("Category") };
      new CategoryService(token).Insert(category);
      // MelreTix.Service CreateProcess
      var process = new Process(token) { Name = name, CategorySID = category.SID, Version = 1, DisplayInStartMenu = true,
        AllowProcessComments = true, IgnoreIterationCnt = true, StyleTemplate = "forms_on_top.xsl", PublishStatus = PublishStatus.Development };
      Process = new Process.ProcessService(token).Insert(process, true, false);
      List<Task> tasks = new Task.TaskService(token).List(Process.SID);
      Start = tasks.Single(t => t.TaskQueueRank == TaskQueueRank.Initialization);
      End = tasks.Single(t => t.TaskQueueRank == TaskQueueRank.Completion);
    }

    // MelreTix.Service CreateTask with a SourceTaskSID: the task and its transition from the source.
    public Task AddTask(string name, string taskTypeSid, Task source)
    {
      var task = new Task { Name = name, TaskTypeSID = taskTypeSid, ProcessID = Process.SID, StyleTemplate = Process.StyleTemplate,
        EmailFormat = EmailFormat.HTML, ShowRequestHistory = true, ExpandRequestHistory = true };
      task.Transitions.Add(new Transition { SourceTaskID = source.SID,
        SourceState = source.TaskQueueRank == TaskQueueRank.Initialization ? TaskState.Started : TaskState.None });
      return new Task.TaskService(_token).Insert(task, true);
    }

    // SaveAdminGraph's AddTransition: an edge drawn from source to an existing target.
    public void Connect(Task source, Task target)
    {
      var service = new Task.TaskService(_token);
      Task stored = service.Select(target.SID).First();
      stored.Transitions.Add(new Transition { SourceTaskID = source.SID,
        SourceState = source.TaskQueueRank == TaskQueueRank.UserRanked ? TaskState.Completed : TaskState.None });
      service.UpdateTransitions(stored);
    }

    // MelreTix.Service AddRecipients
    public void AddRecipients(Task task, params GroupMember[] members)
    {
      new RecipientService(_token).AddMembers(members.ToList(), task.SID);
    }

    // MelreTix.Service SaveProcessDetail with PublishStatus Production
    public void Publish()
    {
      new Process.ProcessService(_token).UpdateProcessDetail(new object[][] { new object[] { "SID", Process.SID }, new object[] { "PublishStatus", "Production" } }, false);
    }

    public static GroupMember User(ContactProfile contact)
    {
      return new GroupMember { SID = contact.SID, ContactType = ContactType.User, Name = contact.UserName };
    }
  }

  internal static class Engine
  {
    public static ContactProfile NewContact(Token token, string name)
    {
      string user = name.Replace(" ", "");
      var contact = new ContactProfile(token)
        { UserName = user, NameFirst = name, NameLast = "Person", Email = user.ToLower() + "@example.test", Password = "x", PasswordConfirm = "x" };
      new Contact.ContactService(token).Insert(contact);
      return contact;
    }

    // A contact's token as MelreTix.Service's sign-in gives it (NewContact's password is "x").
    public static Token SignIn(ContactProfile contact)
    {
      return new Token.SecurityService().Authenticate(contact.UserName, "x", "demo", AuthenticationType.Database);
    }

    // MelreTix.Service UpdateRule on the rule CreateTask stored with a task's transition from a user task ("do nothing",
    // Task_State None): the task starts when its source is completed.
    public static void WhenCompleted(Token token, Task task)
    {
      var service = new ConditionService(token);
      Condition rule = service.List(task.SID, TransitionType.Initiating).Single(c => c.FieldType == "Task_State" && c.Value == "None");
      rule.Value = TaskState.Completed.ToString();
      service.Update(rule);
    }

    // MelreTix.Service UpdateRule: a start rule of the destination on the source task's answer (Task_Input, Is), or on
    // another of its fields (e.g. Task_Completer, Task_State) and with another operator.
    public static void Rule(Token token, Task destination, Task source, string field, string value, ConditionFieldType fieldType = ConditionFieldType.Task_Input,
      ConditionOperator op = ConditionOperator.Is)
    {
      var service = new ConditionService(token);
      var rule = new Condition { ConditionType = ConditionType.Transition, MatchOrder = 0, DestinationTaskSID = destination.SID,
        DestinationAction = TransitionType.Initiating, ReferenceID = source.SID, ReferenceType = ConditionReferenceType.Task,
        FieldType = fieldType.ToString(), Field = field, Operator = op, Value = value,
        DataType = ConditionDataType.String };
      rule.Ordinal = service.List(destination.SID, rule.DestinationAction).Count(c => string.IsNullOrEmpty(c.MatchGuid)) + 1;
      service.Insert(rule);
    }

    // A plug-in's settings saved as its settings page posts them (MelreTix.Service ExecutePostTaskAction in configuration mode,
    // task/execute-submit/{task}/4/): the task's settings loaded, each Post*Settings member given its rows, then
    // the settings stored (iapi.configdata).
    public static void Settings(Token token, Task task, params (string member, object[][] rows)[] posts)
    {
      var lines = new List<object[]> { new object[] { "_.InitializeConfigData(iapi.configdata)" } };
      lines.AddRange(posts.Select(p => new object[] { "_." + p.member + "([data])", p.rows }));
      lines.Add(new object[] { "iapi.configdata = _.ExportConfigData()" });
      new TaskEngine(token).ExecTaskInEngine(new InstanceRecipientTask { BaseTask = new Task.TaskService(token).Select(task.SID)[0] }, lines.ToArray(), TaskAction.Config);
    }

    // MelreTix.Service StartRequest: Create, then Evaluate.
    public static Instance Start(Token token, Process process, string name, out InstanceRecipientTaskList next)
    {
      var service = new Instance.InstanceService(token);
      Instance instance = service.Create(process.SID, token.UserID, null, name, null, null, null, null, null, null);
      next = service.Evaluate(instance, true);
      return instance;
    }
  }

  public class EngineTests
  {
    // E1: a request of a published process: the INSTANCE row, its process and contact copies, the
    // initial task, then the first task started with its recipient.
    [Fact]
    public void StartingARequestCopiesTheProcessAndStartsTheFirstTaskForItsRecipient()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Start");
      ContactProfile approver = Engine.NewContact(token, marker.Replace("Start", "Approver"));
      var design = new DesignedProcess(token, marker);
      Task approve = design.AddTask("Approve " + marker, DesignedProcess.ApprovalType, design.Start);
      design.Connect(approve, design.End);
      design.AddRecipients(approve, DesignedProcess.User(approver));
      design.Publish();

      Instance instance = Engine.Start(token, design.Process, marker, out InstanceRecipientTaskList next);

      DataTable row = DemoTenant.Rows("SELECT INSTANCE_NAME, INSTANCE_STATE, PUBLISH_STATUS FROM INSTANCE WHERE INSTANCE_GUID = @g", "@g", DbType.Guid, instance.SID);
      Assert.Equal(new object[] { marker, "Started", "Production" }, row.Rows[0].ItemArray);
      Assert.Equal(1L, Convert.ToInt64(DemoTenant.Rows("SELECT COUNT(*) FROM INSTANCE_PROCESS WHERE INSTANCE_GUID = @g", "@g", DbType.Guid, instance.SID).Rows[0][0]));
      // The requester's copy and the recipient's, as the task is assigned.
      Assert.Equal(new[] { token.UserID.ToLowerInvariant(), approver.SID }.OrderBy(s => s), DemoTenant.Rows("SELECT CONTACT_GUID FROM INSTANCE_CONTACT WHERE INSTANCE_GUID = @g",
        "@g", DbType.Guid, instance.SID).Rows.Cast<DataRow>().Select(r => BaseObject.ParseGuid(r[0])).OrderBy(s => s));
      List<InstanceTask> itasks = new InstanceTask.InstanceTaskService(token).List(instance.SID);
      Assert.Contains(itasks, t => t.BaseTask.SID == design.Start.SID);
      // The approver's task is not the caller's, so Evaluate returns none to open at once.
      Assert.Empty(next);
      InstanceRecipientTask first = Assert.Single(new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instance.SID));
      Assert.Equal(new object[] { approve.SID, approver.SID, TaskState.Initialized }, new object[] { first.TaskSID, first.UserSID, first.TaskState });
    }
  }
}
