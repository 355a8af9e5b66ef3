using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Obvetro.ObjConversionService;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // The plug-ins Approval, LaunchRequest, ChildProcess and TaskScheduler doing their
  // jobs as tasks of requests started by the engine from processes designed through Obvetro.Workflow.AppService's services.
  public class PlugInJobTestsC
  {
    private const string LaunchRequestType = "30baf3f9-59a2-4288-a1ce-e139447ff39e"; // plugins/LaunchRequest/task_launchrequest.xml
    private const string ChildProcessType = "3ca34a27-2b31-4243-93f2-fe436083210a"; // plugins/ChildProcess/task_childprocess.xml
    private const string TaskSchedulerType = "786edbd7-3ccd-42cf-82da-1ac265f7132d"; // plugins/TaskScheduler/task_taskscheduler.xml


    // MelreTix.Service CompleteTask / ExecuteTask as the recipient: the task selected and opened, then the named script of its
    // template run in the engine with the posted data.
    private static object Run(ContactProfile recipient, InstanceRecipientTask assigned, string script, object posted)
    {
      Token token = Engine.SignIn(recipient);
      var service = new InstanceRecipientTask.InstanceRecipientTaskService(token);
      InstanceRecipientTask task = service.Select(assigned.SID);
      service.Open(task.SID);
      return new TaskEngine(token).ExecTaskInEngine(task, new[] { new object[] { script, posted } }, TaskAction.Execute);
    }

    // The body of MelreTix.Service CompleteTask as its StreamMessageConverter reads it.
    private static object Posted(string json)
    {
      return new StreamMessageConverter().ConvertStreamMessageToDictionary(new MemoryStream(Encoding.UTF8.GetBytes(json)));
    }

    private static InstanceRecipientTask Assigned(Token token, string instanceSid, Task task)
    {
      return new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instanceSid).Single(t => t.TaskSID == task.SID);
    }

    // Names of the request's process tasks whose recipient tasks are open.
    private static string[] Open(Token token, string instanceSid)
    {
      return new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instanceSid)
        .Where(t => t.TaskState == TaskState.Initialized || t.TaskState == TaskState.Started)
        .Select(t => new Task.TaskService(token).Select(t.TaskSID)[0].Name).OrderBy(n => n).ToArray();
    }

    private static object[][] Data(string irtSid, string columns)
    {
      return DemoTenant.Rows("SELECT " + columns + " FROM INSTANCE_DATA WHERE ITASK_RECIPIENT_GUID = @g ORDER BY DATA_PROPERTY", "@g", DbType.Guid, irtSid)
        .Rows.Cast<DataRow>().Select(r => r.ItemArray).ToArray();
    }

    private static string RequestState(string instanceSid)
    {
      return (string)DemoTenant.Rows("SELECT INSTANCE_STATE FROM INSTANCE WHERE INSTANCE_GUID = @g", "@g", DbType.Guid, instanceSid).Rows[0][0];
    }


    // 007: the approver's choice completes the task and picks its branch; with RequireComments Required or Optional
    // (Approval.SaveOptions' key) the inbox's post (MelreTix.Service CompleteTask, script_restpost) saves the comment posted beside
    // the choice, and with Optional a choice posted without one completes the task too.
    [Fact]
    public void AnInboxChoiceWithItsCommentCompletesTheApprovalAndPicksItsBranch()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Approval");
      ContactProfile approver = Engine.NewContact(token, marker.Replace("Approval", "Approver"));
      var design = new DesignedProcess(token, marker);
      Task approve = design.AddTask("Approve", DesignedProcess.ApprovalType, design.Start);
      Task approved = design.AddTask("Approved", DesignedProcess.ApprovalType, approve);
      Task rejected = design.AddTask("Rejected", DesignedProcess.ApprovalType, approve);
      foreach (Task t in new[] { approved, rejected })
      {
        Engine.WhenCompleted(token, t);
        design.Connect(t, design.End);
        design.AddRecipients(t, DesignedProcess.User(approver));
      }
      Engine.Rule(token, approved, approve, "Approval", "Approve");
      Engine.Rule(token, rejected, approve, "Approval", "Reject");
      design.AddRecipients(approve, DesignedProcess.User(approver));
      foreach (string comments in new[] { "Required", "Optional" })
      {
        new TaskEngine(token).UpdateTaskConfig(approve.SID, DesignedProcess.ApprovalType, new[]
        {
          new object[] { "RequireComments", "Approval", "ApprovalComplete" },
          new object[] { comments, "Approve", null },
          new object[] { null, "Reject", null },
        });
        design.Publish();
        Instance instance = Engine.Start(token, design.Process, marker + comments, out _);
        InstanceRecipientTask irt = Assigned(token, instance.SID, approve);

        if (comments == "Required")
        {
          Run(approver, irt, "script_restpost", Posted("[{\"approval\": \"Reject\", \"comments\": \"Not this quarter " + marker + "\"}]"));
          Assert.Equal(new[] { new object[] { "Approval", "Reject" }, new object[] { "ApprovalComments", "Not this quarter " + marker } },
            Data(irt.SID, "DATA_PROPERTY, DATA_VALUE"));
          Assert.Equal(new[] { "Rejected" }, Open(token, instance.SID));
        }
        else
        {
          Run(approver, irt, "script_restpost", Posted("[{\"approval\": \"Approve\"}]"));
          Assert.Contains(new object[] { "Approval", "Approve" }, Data(irt.SID, "DATA_PROPERTY, DATA_VALUE"));
          Assert.Equal(new[] { "Approved" }, Open(token, instance.SID));
        }
        Assert.Equal(TaskState.Completed, Assigned(token, instance.SID, approve).TaskState);
      }
      // A choice no longer among the configured ones completes the task and picks no branch.
      Instance held = Engine.Start(token, design.Process, marker + "Held", out _);
      Run(approver, Assigned(token, held.SID, approve), "script_restpost", Posted("[{\"approval\": \"Hold\"}]"));
      Assert.Equal(TaskState.Completed, Assigned(token, held.SID, approve).TaskState);
      Assert.Empty(Open(token, held.SID));
    }

    // 024: a Launch Request task starts a request of another process with the answers of the form it names
    // (FormContainingData, passed by PassFormData and stored on the launch task), which the child's receiving task
    // (FormReceivingData) is prefilled from ("2": its parent's data, MelreTix.Service GetTaskPrefillValuesByPriority as the
    // task opens); with TaskCompletesWhen 0 the launch task completes at once and the parent request moves on.
    [Fact]
    public void ALaunchedRequestStartsWithThePassedAnswersAndTheLaunchTaskCompletesAtOnce()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Launch");
      ContactProfile approver = Engine.NewContact(token, marker.Replace("Launch", "Approver"));
      var child = new DesignedProcess(token, "Child " + marker);
      Task review = child.AddTask("Review", DesignedProcess.ApprovalType, child.Start);
      child.Connect(review, child.End);
      child.AddRecipients(review, DesignedProcess.User(approver));
      new TaskEngine(token).UpdateTaskConfig(review.SID, DesignedProcess.ApprovalType, new[]
      {
        new object[] { "PrefillParams", "PrefillByPriority" },
        new object[] { JsonConvert.SerializeObject(new[] { new TaskPrefill { ClientID = "Approval", ParameterName = "Approval" } }), "2" },
      });
      child.Publish();
      var parent = new DesignedProcess(token, "Parent " + marker);
      Task ask = parent.AddTask("Ask", DesignedProcess.ApprovalType, parent.Start);
      Task launch = parent.AddTask("Launch", LaunchRequestType, ask);
      Engine.WhenCompleted(token, launch);
      parent.Connect(launch, parent.End);
      parent.AddRecipients(ask, DesignedProcess.User(approver));
      new TaskEngine(token).UpdateTaskConfig(ask.SID, DesignedProcess.ApprovalType,
        new[] { new object[] { "Approval", "ApprovalComplete" }, new object[] { "Approve", null } });
      Engine.Settings(token, launch, ("PostGeneralSettings", new[] { new object[] { "ProcessSID", child.Process.SID }, new object[] { "RequestName", "Child request " + marker },
          new object[] { "FormContainingData", ask.SID }, new object[] { "FormReceivingData", review.SID } }),
        ("PostPermissionSettings", new[] { new object[] { "TaskCompletesWhen", "0" } }));
      parent.Publish();
      Instance request = Engine.Start(token, parent.Process, "Parent " + marker, out _);

      Run(approver, Assigned(token, request.SID, ask), "script_restpost", Posted("[{\"approval\": \"Approve\"}]"));

      InstanceRecipientTask launched = Assigned(token, request.SID, launch);
      Assert.Equal(TaskState.Completed, launched.TaskState);
      Assert.Equal("Completed", RequestState(request.SID));
      Assert.Contains(new object[] { "Approval", "Approve" }, Data(launched.SID, "DATA_PROPERTY, DATA_VALUE"));
      DataRow row = DemoTenant.Rows("SELECT INSTANCE_GUID, INSTANCE_NAME FROM INSTANCE WHERE PARENT_INSTANCE_GUID = @g", "@g", DbType.Guid, request.SID).Rows.Cast<DataRow>().Single();
      Assert.Equal("Child request " + marker, row["INSTANCE_NAME"]);
      string childSid = BaseObject.ParseGuid(row["INSTANCE_GUID"]);
      InstanceRecipientTask reviewing = Assigned(token, childSid, review);
      Assert.Equal(approver.SID, reviewing.UserSID);
      PrefillValue[] prefilled = new TaskEngine(Engine.SignIn(approver)).GetTaskPrefillValuesByPriority(review.SID, reviewing.SID, null, null);
      Assert.Equal(new object[] { "Approval", "Approve" }, prefilled.SelectMany(v => new[] { v.ClientID, v.Value }));
    }

    // 034: a Child Process task (its Process ID, as ChildProcess.SaveSettings stores it) runs the other process
    // inside the same request: the transition into it leads to the child process's start task, the child's tasks
    // are tasks of this request, and the task drawn after the Child Process task (MelreTix.Service AddTransition: from the child
    // process's end task, "do nothing" until its rule says when) starts when the child's end is completed, then the
    // request completes at its own end.
    [Fact]
    public void AChildProcessRunsItsTasksInTheRequestAndTheRequestGoesOnAfterItsEnd()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Sub");
      ContactProfile worker = Engine.NewContact(token, marker.Replace("Sub", "Worker"));
      var child = new DesignedProcess(token, "Sub " + marker);
      Task step = child.AddTask("Step", DesignedProcess.ApprovalType, child.Start);
      child.Connect(step, child.End);
      child.AddRecipients(step, DesignedProcess.User(worker));
      child.Publish();
      var parent = new DesignedProcess(token, marker);
      Task sub = parent.AddTask("Sub", ChildProcessType, parent.Start);
      new TaskEngine(token).UpdateTaskConfig(sub.SID, ChildProcessType, new[] { new object[] { "Process ID" }, new object[] { child.Process.SID } });
      Task after = NewTask(token, parent, "After");
      ConnectFrom(token, sub, after);
      Engine.WhenCompleted(token, after);
      parent.Connect(after, parent.End);
      parent.AddRecipients(after, DesignedProcess.User(worker));
      foreach (Task t in new[] { step, after })
        new TaskEngine(token).UpdateTaskConfig(t.SID, DesignedProcess.ApprovalType,
          new[] { new object[] { "Approval", "ApprovalComplete" }, new object[] { "Done", null } });
      parent.Publish();

      Instance request = Engine.Start(token, parent.Process, marker, out _);

      Assert.Equal(new[] { "Step" }, Open(token, request.SID));
      Assert.Contains(new InstanceTask.InstanceTaskService(token).List(request.SID), t => t.BaseTask.SID == child.Start.SID);
      Assert.Empty(DemoTenant.Rows("SELECT INSTANCE_GUID FROM INSTANCE WHERE PARENT_INSTANCE_GUID = @g", "@g", DbType.Guid, request.SID).Rows);

      Run(worker, Assigned(token, request.SID, step), "script_restpost", Posted("[{\"approval\": \"Done\"}]"));

      Assert.Contains(new InstanceTask.InstanceTaskService(token).List(request.SID), t => t.BaseTask.SID == child.End.SID && t.TaskState == TaskState.Completed);
      Assert.Equal(new[] { "After" }, Open(token, request.SID));
      Assert.Equal("Started", RequestState(request.SID));
      Run(worker, Assigned(token, request.SID, after), "script_restpost", Posted("[{\"approval\": \"Done\"}]"));
      Assert.Equal("Completed", RequestState(request.SID));
    }

    // MelreTix.Service CreateTask without a source: the task alone.
    private static Task NewTask(Token token, DesignedProcess design, string name)
    {
      var task = new Task { Name = name, TaskTypeSID = DesignedProcess.ApprovalType, ProcessID = design.Process.SID, StyleTemplate = design.Process.StyleTemplate,
        EmailFormat = EmailFormat.HTML, ShowRequestHistory = true, ExpandRequestHistory = true };
      return new Task.TaskService(token).Insert(task, true);
    }

    // MelreTix.Service SaveAdminGraph's AddTransition from a Child Process task: the transition leaves the child process's end
    // task (GetChildProcessEndTask), with the Child Process task as its parent source.
    private static void ConnectFrom(Token token, Task childProcessTask, Task target)
    {
      var service = new Task.TaskService(token);
      Task end = service.GetChildProcessEndTask(childProcessTask);
      Task stored = service.Select(target.SID).First();
      stored.Transitions.Add(new Transition { SourceParentTaskID = childProcessTask.SID, SourceTaskID = end.SID,
        SourceState = end.TaskQueueRank == TaskQueueRank.UserRanked ? TaskState.Completed : TaskState.None });
      service.UpdateTransitions(stored);
    }

    // 032: the date, hour, AM/PM and zone picked (script_restpost's row, the zone a Windows id as the plug-in's
    // settings name it on Windows) become the UTC "Task Scheduled" row naming the later task, which waits till then.
    // 12 AM is midnight and 12 PM noon; Eastern Standard Time is UTC-5 in January and UTC-4 (daylight) in July.
    [Fact]
    public void TheChosenDateHourAndWindowsZoneBecomeTheUtcTaskScheduledRow()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Schedule");
      ContactProfile worker = Engine.NewContact(token, marker.Replace("Schedule", "Worker"));
      var design = new DesignedProcess(token, marker);
      Task schedule = design.AddTask("Schedule", TaskSchedulerType, design.Start);
      Task followUp = design.AddTask("Follow-up", DesignedProcess.ApprovalType, schedule);
      Engine.WhenCompleted(token, followUp);
      design.Connect(followUp, design.End);
      design.AddRecipients(schedule, DesignedProcess.User(worker));
      design.AddRecipients(followUp, DesignedProcess.User(worker));
      new TaskEngine(token).UpdateTaskConfig(schedule.SID, TaskSchedulerType,
        new[] { new object[] { "Task Scheduled", "NameOfScheduledTask" }, new object[] { followUp.SID, "Follow-up" } });
      design.Publish();

      foreach (var pick in new[] { new { Date = "2030-01-15", Hour = "12", AmPm = "AM", Utc = new DateTime(2030, 1, 15, 5, 0, 0) },
                                   new { Date = "2030-07-15T00:00", Hour = "12", AmPm = "PM", Utc = new DateTime(2030, 7, 15, 16, 0, 0) } })
      {
        Instance request = Engine.Start(token, design.Process, marker, out _);
        InstanceRecipientTask scheduler = Assigned(token, request.SID, schedule);
        Run(worker, scheduler, "script_restpost", new[] { new object[] { pick.Date, pick.Hour, pick.AmPm, "Eastern Standard Time" } });

        object[] row = Assert.Single(Data(scheduler.SID, "DATA_PROPERTY, DATA_VALUE, META_2, DATA_LABEL, OBJECT_GUID"));
        Assert.Equal(new object[] { "Task Scheduled", pick.Utc.ToString(new System.Globalization.CultureInfo("en-us")), "Eastern Standard Time", "Follow-up", followUp.SID },
          new[] { row[0], row[1], row[2], row[3], BaseObject.ParseGuid(row[4]) });
        InstanceRecipientTask waiting = Assigned(token, request.SID, followUp);
        Assert.Equal(new object[] { TaskState.Scheduled, pick.Utc }, new object[] { waiting.TaskState, waiting.ScheduledDate });
      }
    }
  }
}
