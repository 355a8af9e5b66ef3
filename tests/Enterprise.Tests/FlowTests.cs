using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Obvetro.ObjConversionService;
using Obvetro.Workflow.AppService;
using Xunit;

namespace Enterprise.Tests
{
  // E2 (transitions and conditions) and E3 (recipients) on requests of processes designed through Obvetro.Workflow.AppService's services.
  public class FlowTests
  {
    // E2: the approver's choice (Approval's script_restpost, as MelreTix.Service CompleteTask runs it) picks the branch
    // whose rule on the answer holds; the two parallel tasks of that branch both start, and the task they
    // join into starts only once both are completed.
    [Fact]
    public void AnAnswerPicksItsBranchAndParallelBranchesJoinBeforeTheNextTask()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Flow");
      ContactProfile approver = Engine.NewContact(token, marker.Replace("Flow", "Approver"));
      ContactProfile worker = Engine.NewContact(token, marker.Replace("Flow", "Worker"));
      var design = new DesignedProcess(token, marker);
      Task approve = design.AddTask("Approve", DesignedProcess.ApprovalType, design.Start);
      Task left = design.AddTask("Left", DesignedProcess.ApprovalType, approve);
      Task right = design.AddTask("Right", DesignedProcess.ApprovalType, approve);
      Task rejected = design.AddTask("Rejected", DesignedProcess.ApprovalType, approve);
      Task join = design.AddTask("Join", DesignedProcess.ApprovalType, left);
      foreach (Task t in new[] { left, right, rejected, join })
        Engine.WhenCompleted(token, t);
      design.Connect(right, join);
      design.Connect(join, design.End);
      design.Connect(rejected, design.End);
      Engine.Rule(token, left, approve, "Approval", "Approve");
      // Left also needs the approval completed by the approver (a Task_Completer rule).
      Engine.Rule(token, left, approve, "Name", approver.NameFirst, ConditionFieldType.Task_Completer);
      // Right also needs the approval not Failed (a Task_State rule with Is Not).
      Engine.Rule(token, right, approve, null, TaskState.Failed.ToString(), ConditionFieldType.Task_State, ConditionOperator.Is_Not);
      Engine.Rule(token, right, approve, "Approval", "Approve");
      Engine.Rule(token, rejected, approve, "Approval", "Reject");
      design.AddRecipients(approve, DesignedProcess.User(approver));
      foreach (Task t in new[] { left, right, rejected, join })
        design.AddRecipients(t, DesignedProcess.User(worker));
      foreach (Task t in new[] { approve, left, right, rejected, join })
        Choices(token, t, "Approve", "Reject");
      design.Publish();

      Instance instance = Engine.Start(token, design.Process, marker, out _);
      Complete(approver, Assigned(token, instance, approve), "Approve");
      Assert.Equal(new[] { "Left", "Right" }, Open(token, instance, design));

      Complete(worker, Assigned(token, instance, left), "Approve");
      Assert.Equal(new[] { "Right" }, Open(token, instance, design));

      Complete(worker, Assigned(token, instance, right), "Approve");
      Assert.Equal(new[] { "Join" }, Open(token, instance, design));
    }

    // E2: a rule on the sum of a line item's column that the approver left unanswered does not hold; the other branch starts.
    [Fact]
    public void ASumRuleOnAnUnansweredFieldDoesNotHoldAndTheOtherBranchStarts()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Sum");
      ContactProfile approver = Engine.NewContact(token, marker.Replace("Sum", "Approver"));
      var design = new DesignedProcess(token, marker);
      Task approve = design.AddTask("Approve", DesignedProcess.ApprovalType, design.Start);
      Task large = design.AddTask("Large", DesignedProcess.ApprovalType, approve);
      Task other = design.AddTask("Other", DesignedProcess.ApprovalType, approve);
      foreach (Task t in new[] { large, other })
      {
        Engine.WhenCompleted(token, t);
        design.Connect(t, design.End);
        design.AddRecipients(t, DesignedProcess.User(approver));
      }
      // Large also needs the total of the Amount column over 100 (a Sum rule, field "<sum question>;Amount").
      Engine.Rule(token, large, approve, BaseObject.NewGuid() + ";Amount", "100", op: ConditionOperator.Greater_Than);
      var rules = new ConditionService(token);
      Condition sum = rules.List(large.SID, TransitionType.Initiating).Single(c => c.Operator == ConditionOperator.Greater_Than);
      sum.DataType = ConditionDataType.Sum;
      rules.Update(sum);
      design.AddRecipients(approve, DesignedProcess.User(approver));
      Choices(token, approve, "Approve", "Reject");
      design.Publish();

      Instance instance = Engine.Start(token, design.Process, marker, out _);
      Complete(approver, Assigned(token, instance, approve), "Approve");
      Assert.Equal(new[] { "Other" }, Open(token, instance, design));
    }

    // E2: a majority rule on the approvers' choices holds when one choice was made by more than half of them, not when they all differ.
    [Fact]
    public void AMajorityRuleHoldsWhenMostRecipientsGiveTheSameAnswer()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Majority");
      ContactProfile[] voters = new[] { "A", "B", "C" }.Select(v => Engine.NewContact(token, marker.Replace("Majority", "Voter" + v))).ToArray();
      var design = new DesignedProcess(token, marker);
      Task vote = design.AddTask("Vote", DesignedProcess.ApprovalType, design.Start);
      Task agreed = design.AddTask("Agreed", DesignedProcess.ApprovalType, vote);
      Engine.WhenCompleted(token, agreed);
      design.Connect(agreed, design.End);
      Engine.Rule(token, agreed, vote, "Approval", "", op: ConditionOperator.Majority);
      design.AddRecipients(vote, voters.Select(DesignedProcess.User).ToArray());
      design.AddRecipients(agreed, DesignedProcess.User(voters[0]));
      Choices(token, vote, "Approve", "Reject", "Hold");
      // Vote waits for all its recipients (MelreTix.Service SaveAdvancedSettings, RecipientProcessing All).
      new Task.TaskService(token).UpdateRecipientProcessing("All", vote.SID);
      design.Publish();

      foreach (var (choices, open) in new[] { (new[] { "Approve", "Approve", "Reject" }, new[] { "Agreed" }), (new[] { "Approve", "Reject", "Hold" }, new string[0]) })
      {
        Instance instance = Engine.Start(token, design.Process, marker, out _);
        foreach (var (voter, choice) in voters.Zip(choices, (v, a) => (v, a)))
          Complete(voter, new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instance.SID).Single(t => t.TaskSID == vote.SID && t.UserSID == voter.SID), choice);
        Assert.Equal(open, Open(token, instance, design));
      }
    }

    // E3: one task's recipients of each kind, each resolved to its people when the task starts: a user (who
    // delegates, so the task goes to the delegate), a group's members, a role's members in the process's scope,
    // and the dynamic recipients "Requestor" and "Requestor Supervisor" (CONTACT_DYNAMIC 1 and 4).
    [Fact]
    public void EachKindOfRecipientGetsTheTaskAndADelegatingUsersTaskGoesToTheDelegate()
    {
      Token token = DemoTenant.Token();
      string marker = DemoTenant.Unique("Recipients");
      Func<string, ContactProfile> person = role => Engine.NewContact(token, marker.Replace("Recipients", role));
      ContactProfile user = person("User"), deputy = person("Deputy"), grouped1 = person("GroupedA"), grouped2 = person("GroupedB"),
        roleMember = person("RoleMember"), manager = person("Manager"), requester = person("Requester");
      var contacts = new Contact.ContactService(token);
      // MelreTix.Service UpdateContact: the requester's manager, and the user's delegation to the deputy for now.
      var profile = (ContactProfile)contacts.List(requester.SID, true, ContactSelectType.ById)[0];
      profile.ManagerSID = manager.SID;
      contacts.Update(profile, false);
      Contact delegating = contacts.List(user.SID, true, ContactSelectType.ById)[0];
      delegating.DelegateSid = deputy.SID;
      delegating.DelegationStart = DateTime.UtcNow.AddDays(-1);
      delegating.DelegationEnd = DateTime.UtcNow.AddDays(1);
      contacts.Update(delegating, true);
      // The user's metadata saved without being loaded first (as the directory sync saves a new manager) keeps the stored delegation.
      new MetaDataService(token).SaveMetaData(new ContactProfile(token) { SID = user.SID });

      var design = new DesignedProcess(token, marker);
      Task review = design.AddTask("Review", DesignedProcess.ApprovalType, design.Start);
      design.Connect(review, design.End);
      // MelreTix.Service SaveGroup, AddGroupMembers.
      var groups = new Group.GroupService(token);
      var group = new Group(token) { Name = marker + " group" };
      groups.Insert(group);
      groups.AddMembers(new List<GroupMember> { DesignedProcess.User(grouped1), DesignedProcess.User(grouped2) }, group.SID);
      // MelreTix.Service SaveRole (the role, its Run permission on processes, read back), AddRoleMembers in the process's scope.
      var roles = new Role.RoleService(token);
      var role = new Role(token) { Name = marker + " role", OwnerType = ObjectType.Process, OwnerSID = design.Process.SID };
      roles.Insert(role);
      roles.InsertPermission(new UserPermission { ObjectType = ObjectType.Process, Mode = PublishStatus.Any, Permissions = (int)PermissionType.Run, RoleSID = role.SID });
      Assert.Equal(role.SID, roles.GetRoleByObject(role.SID, role.OwnerSID, ObjectType.Process).SID);
      roles.AddMembers(new List<GroupMember> { DesignedProcess.User(roleMember) }, role.SID, ObjectType.Process, design.Process.SID);
      design.AddRecipients(review, DesignedProcess.User(user),
        new GroupMember { SID = group.SID, ContactType = ContactType.Group, Name = group.Name },
        new GroupMember { SID = role.SID, ContactType = ContactType.Role, Name = role.Name },
        Dynamic(token, 1), Dynamic(token, 4));
      design.Publish();

      Instance instance = Engine.Start(Engine.SignIn(requester), design.Process, marker, out InstanceRecipientTaskList next);

      InstanceRecipientTask[] assigned = new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instance.SID)
        .Where(t => t.TaskSID == review.SID).ToArray();
      Assert.All(assigned, t => Assert.Equal(TaskState.Initialized, t.TaskState));
      Assert.Equal(new[] { deputy.SID, grouped1.SID, grouped2.SID, roleMember.SID, manager.SID, requester.SID }.OrderBy(s => s),
        assigned.Select(t => t.UserSID).OrderBy(s => s));
      Assert.Equal(user.SID, assigned.Single(t => t.UserSID == deputy.SID).OriginalUserSID);
      // The requester's own task is the one Evaluate hands back to open at once.
      Assert.Equal(requester.SID, Assert.Single(next).UserSID);
    }

    // A dynamic recipient as the designer picks it from CONTACT_DYNAMIC (GroupService.DynamicMemberSelect).
    private static GroupMember Dynamic(Token token, int id)
    {
      return new Group.GroupService(token).DynamicMemberSelect(id);
    }


    // The Approval task's choices, stored as its configuration (iapi.configdata SET: TaskEngine.UpdateTaskConfig).
    private static void Choices(Token token, Task task, params string[] choices)
    {
      new TaskEngine(token).UpdateTaskConfig(task.SID, task.PlugInID,
        new[] { new object[] { "Approval", "ApprovalComplete" } }.Concat(choices.Select(c => new object[] { c, "No" })).ToArray());
    }


    // MelreTix.Service CompleteTask as the recipient: Select, Open, then the task's script_restpost with the posted choice.
    private static object Complete(ContactProfile recipient, InstanceRecipientTask assigned, string choice)
    {
      Token token = Engine.SignIn(recipient);
      object posted = new StreamMessageConverter().ConvertStreamMessageToDictionary(
        new MemoryStream(Encoding.UTF8.GetBytes("[{\"approval\":\"" + choice + "\"}]")));
      var service = new InstanceRecipientTask.InstanceRecipientTaskService(token);
      InstanceRecipientTask task = service.Select(assigned.SID);
      service.Open(task.SID);
      return new TaskEngine(token).ExecTaskInEngine(task, new[] { new object[] { "script_restpost", posted } }, TaskAction.Execute);
    }

    private static InstanceRecipientTask Assigned(Token token, Instance instance, Task task)
    {
      return new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instance.SID)
        .Single(t => t.TaskSID == task.SID && (t.TaskState == TaskState.Initialized || t.TaskState == TaskState.Started));
    }

    // Names of the request's tasks whose recipient tasks are open.
    private static string[] Open(Token token, Instance instance, DesignedProcess design)
    {
      Dictionary<string, string> names = new Task.TaskService(token).List(design.Process.SID).ToDictionary(t => t.SID, t => t.Name);
      return new InstanceRecipientTask.InstanceRecipientTaskService(token).ListFromInstance(instance.SID)
        .Where(t => t.TaskState == TaskState.Initialized || t.TaskState == TaskState.Started)
        .Select(t => names[t.TaskSID]).OrderBy(n => n).ToArray();
    }
  }
}
