/*
 * Turns task and request state into concrete workflow actions and persists request relationships
 * and comments. EvaluateDynamicRecipients replaces Dynamic placeholders in a recipient list with
 * real users, taken from the instance's requestor, client or earlier task records.
 * ProcessStringWithPrefills fills <pf> tags in a text template with values from
 * TaskEngine.SetPrefillValues; UpdateRequestName uses it when a task finishes, along with the
 * milestone step and a Redis publish. NotifyParentsChildrenAndTaskOfCompletion closes related
 * instances by their completion requirement, using the parent/child queries below. The comment
 * methods read and write the comment tables with parameterized SQL, mostly logging database errors
 * instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data;
using System.Text.RegularExpressions;
using System.Security;
using Obvetro.DataService;
using Obvetro.Common;
using static Obvetro.Common.Constants;
using Newtonsoft.Json;
using workflow = Obvetro.Workflow.AppService;

using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Represents an Instance object in the Application.
    /// </summary>
    public partial class Instance : BaseObject
    {
        public partial class InstanceService : BaseService
        {
            /// <summary>
            /// Rewrites the individuals list in place: each Dynamic member is resolved to zero or
            /// more User members, which are appended, and then every Dynamic entry is removed.
            /// itask is the task whose recipient records are searched, and nextTask, when given,
            /// limits them to its thread. A user is added only once, because each branch checks for
            /// an existing member with the same SID.
            /// </summary>
            public void EvaluateDynamicRecipients(List<workflow.GroupMember> individuals, InstanceTask itask, Instance instance, InstanceTask nextTask)
            {
                // FindAll returns a separate list, so appending resolved users to individuals
                // inside the loop below does not change what is iterated.
                var dynids = individuals.FindAll(g => g.ContactType == workflow.ContactType.Dynamic);
                // The system user's ID, fetched once, lets the branches recognise recipient
                // records that were assigned to the system account and use the record's CreatedBy
                // user instead.
                Token systoken = Token.SecurityService.SystemToken(this._token.DataID);

                // With no Dynamic members nothing is looked up and the list is left exactly as
                // passed in.
                if (dynids.Count > 0)
                {
                    foreach (var dynid in dynids)
                    {
                        // Each resolved user is a plain User member, so the final RemoveAll on
                        // Dynamic entries never removes it.
                        var replacemember = new workflow.GroupMember();
                        replacemember.ContactType = workflow.ContactType.User;
                        // Copying the placeholder's Ordinal keeps the resolved user in the
                        // position the placeholder held.
                        replacemember.Ordinal = dynid.Ordinal;

                        var asker = new ContactProfile();

                        if (dynid.ID == 1)     // Requestor
                        {
                            // SelectDetail is indexed at [0], so the requestor's contact must
                            // exist; a null SID or an SID already in the list adds nothing.
                            asker = (ContactProfile)this._contactService.SelectDetail(instance.UserSID)[0];
                            replacemember.SID = asker.SID;
                            replacemember.Name = asker.HistoryName;
                            // The duplicate check compares SIDs only, so a user already listed
                            // directly or by an earlier placeholder is not added twice.
                            if (replacemember.SID != null && !individuals.Exists(m => m.SID == replacemember.SID))
                            {
                                individuals.Add(replacemember);
                            }

                        }
                        else if (dynid.ID == 2 && instance.ClientSID != null)     // RequestorOnBehalfOf
                        {
                            // Same as the requestor case but for the contact the request was
                            // raised on behalf of; the ClientSID null check in the condition skips
                            // this branch when there is no such contact.
                            asker = (ContactProfile)this._contactService.SelectDetail(instance.ClientSID)[0];
                            replacemember.SID = asker.SID;
                            replacemember.SID = asker.SID;
                            replacemember.Name = asker.HistoryName;
                            if (replacemember.SID != null && !individuals.Exists(m => m.SID == replacemember.SID))
                            {
                                individuals.Add(replacemember);
                            }
                        }
                        else if (dynid.ID == 4)     // RequestorSupervisor (Manager)
                        {
                            // The requestor's profile supplies ManagerSID and ManagerName; an
                            // empty or null ManagerSID means no manager is added.
                            asker = (ContactProfile)this._contactService.SelectDetail(instance.UserSID)[0];
                            replacemember.SID = asker.ManagerSID;
                            replacemember.Name = asker.ManagerName;

                            if (!String.IsNullOrEmpty(replacemember.SID) && !individuals.Exists(m => m.SID == replacemember.SID))
                            {
                                individuals.Add(replacemember);
                            }
                        }
                        else if (dynid.ID == 5 && instance.ClientSID != null)     // DelegateSupervisor (Manager)
                        {
                            // Resolves the manager of the on-behalf-of contact; skipped entirely
                            // when the instance has no ClientSID.
                            asker = (ContactProfile)this._contactService.SelectDetail(instance.ClientSID)[0];
                            replacemember.SID = asker.ManagerSID;
                            replacemember.Name = asker.ManagerName;

                            if (!String.IsNullOrEmpty(replacemember.SID) && !individuals.Exists(m => m.SID == replacemember.SID))
                            {
                                individuals.Add(replacemember);
                            }
                        }
                        else if (dynid.ID == (int)workflow.ContactType.TaskRecipient) //////// Task Recipients
                        {
                            // Recipient records of itask are kept only when in TaskState.NA and,
                            // if nextTask is given, when they have no thread or share nextTask's
                            // thread; with nextTask null every NA record qualifies.
                            var currrecips = this._ireciptaskService.List(itask.SID).
                                FindAll(it => (it.TaskState == TaskState.NA) && (nextTask == null || String.IsNullOrEmpty(it.ThreadSID) || it.ThreadSID.Equals(nextTask.ThreadSID)));

                            foreach (var r in currrecips)
                            {
                                var usid = r.UserSID;
                                // A record assigned to the system account is credited to whoever
                                // created it, so the real user rather than the system ID becomes
                                // the recipient.
                                if (usid.Equals(systoken.UserID, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    usid = r.CreatedBy;   // use CreatedBy when UserSid is system token
                                }
                                // A new member is built per record so that several users can be
                                // added for one placeholder.
                                replacemember = new workflow.GroupMember();
                                replacemember.ContactType = workflow.ContactType.User;
                                replacemember.Ordinal = dynid.Ordinal;
                                asker = (ContactProfile)this._contactService.SelectDetail(usid)[0];
                                replacemember.SID = asker.SID;
                                replacemember.Name = asker.HistoryName;
                                if (!String.IsNullOrEmpty(replacemember.SID))
                                {
                                    if (!individuals.Exists(m => m.SID == replacemember.SID))
                                    {
                                        individuals.Add(replacemember);
                                    }
                                }
                            }
                        }
                        else if (dynid.ID == (int)workflow.ContactType.TaskRecipientSupervisor) //////// Task Recipients Supervisors
                        {
                            var currrecips = this._ireciptaskService.List(itask.SID).
                                FindAll(it => (it.TaskState == TaskState.NA) && (nextTask == null || String.IsNullOrEmpty(it.ThreadSID) || it.ThreadSID.Equals(nextTask.ThreadSID)));

                            foreach (var r in currrecips)
                            {
                                var usid = r.UserSID;
                                if (usid.Equals(systoken.UserID, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    usid = r.CreatedBy;
                                }
                                asker = (ContactProfile)this._contactService.SelectDetail(usid)[0];
                                replacemember = new workflow.GroupMember();
                                replacemember.ContactType = workflow.ContactType.User;
                                replacemember.Ordinal = dynid.Ordinal;
                                replacemember.SID = asker.ManagerSID;
                                replacemember.Name = asker.ManagerName;
                                if (replacemember.SID != null)
                                {
                                    if (!individuals.Exists(m => m.SID == replacemember.SID))
                                    {
                                        individuals.Add(replacemember);
                                    }
                                }
                            }
                        }
                        else if (dynid.ID == (int)workflow.ContactType.Initiator) //////// Task Initiator
                        {
                            // Unlike the task-recipient branches, this filter has no TaskState
                            // condition, so records in any state of itask count, still narrowed by
                            // thread when nextTask is given.
                            var currrecips = this._ireciptaskService.List(itask.SID).
                                FindAll(it => (nextTask == null || String.IsNullOrEmpty(it.ThreadSID) || it.ThreadSID.Equals(nextTask.ThreadSID)));

                            foreach (var r in currrecips)
                            {
                                var usid = r.UserSID;
                                if (usid.Equals(systoken.UserID, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    usid = r.CreatedBy;
                                }
                                asker = (ContactProfile)this._contactService.SelectDetail(usid)[0];
                                replacemember = new workflow.GroupMember();
                                replacemember.ContactType = workflow.ContactType.User;
                                replacemember.Ordinal = dynid.Ordinal;
                                replacemember.SID = asker.SID;
                                replacemember.Name = asker.HistoryName;
                                if (replacemember.SID != null)
                                {
                                    if (!individuals.Exists(m => m.SID == replacemember.SID))
                                    {
                                        individuals.Add(replacemember);
                                    }
                                }
                            }
                        }
                        else if (dynid.ID == (int)workflow.ContactType.InitiatorSupervisor)  //////// Task Initiator Supervisors
                        {
                            // Same record selection as the Initiator branch, but the manager of
                            // each resolved user is added instead of the user.
                            var currrecips = this._ireciptaskService.List(itask.SID).
                                FindAll(it => (nextTask == null || String.IsNullOrEmpty(it.ThreadSID) || it.ThreadSID.Equals(nextTask.ThreadSID)));

                            foreach (var r in currrecips)
                            {
                                var usid = r.UserSID;
                                if (usid.Equals(systoken.UserID, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    usid = r.CreatedBy;
                                }
                                asker = (ContactProfile)this._contactService.SelectDetail(usid)[0];
                                replacemember = new workflow.GroupMember();
                                replacemember.ContactType = workflow.ContactType.User;
                                replacemember.Ordinal = dynid.Ordinal;
                                replacemember.SID = asker.ManagerSID;
                                replacemember.Name = asker.ManagerName;
                                if (replacemember.SID != null)
                                {
                                    if (!individuals.Exists(m => m.SID == replacemember.SID))
                                    {
                                        individuals.Add(replacemember);
                                    }
                                }
                            }
                        }


                        else if (!String.IsNullOrEmpty(dynid.ReferenceObjectSID) && dynid.ID != (int)workflow.ContactType.Prefill)
                        {
                            // Placeholders that point at another task through ReferenceObjectSID
                            // (Prefill excluded) look up that task's recipient records within the
                            // same instance, with the same thread rule as above.
                            var currrecips = this._ireciptaskService.List(itask.InstanceSID, dynid.ReferenceObjectSID).FindAll(it => nextTask == null || String.IsNullOrEmpty(it.ThreadSID) || it.ThreadSID.Equals(nextTask.ThreadSID));

                            // For the completer variants only records already in
                            // TaskState.Completed count, so people who were merely assigned are
                            // not picked.
                            if (dynid.ID == (int)workflow.ContactType.TaskCompleter || dynid.ID == (int)workflow.ContactType.TaskCompleterSupervisor)      // TaskComplete remove TaskType's task
                            {
                                currrecips = currrecips.FindAll(it => it.TaskState == TaskState.Completed);
                            }

                            if (currrecips.Count > 0)
                            {
                                // Sorting by record ID, newest first, puts the most recent run of
                                // the referenced task at index 0.
                                currrecips = currrecips.OrderByDescending(r => r.ID).ToList(); // InstanceRecipientTask No(ID order) descending

                                // When both the current and next task carry a thread, records must
                                // match nextTask's thread exactly; records with an empty thread,
                                // allowed by the earlier filter, are dropped here.
                                if (!String.IsNullOrEmpty(itask.ThreadSID) && nextTask != null && !String.IsNullOrEmpty(nextTask.ThreadSID))
                                {  // only matching thread tasks are potential recipients
                                    currrecips.RemoveAll(rt => rt.ThreadSID != nextTask.ThreadSID);
                                }

                                // Only records from the newest instance task are used. Example:
                                // IDs 12 and 11 from task B and 7 from task A give topSID B, so
                                // users from records 12 and 11 are added and record 7 is ignored;
                                // an emptied list leaves topSID null.
                                var topSID = currrecips.Count > 0 ? currrecips[0].InstanceTaskSID : null;   // don't include older tasks(by taskno) to sets

                                foreach (var r in currrecips)
                                {
                                    if (r.InstanceTaskSID.Equals(topSID))
                                    {
                                        var usid = r.UserSID;
                                        asker = (ContactProfile)this._contactService.SelectDetail(usid)[0];

                                        replacemember = new workflow.GroupMember();
                                        replacemember.ContactType = workflow.ContactType.User;
                                        replacemember.SID = asker.SID;
                                        replacemember.Name = asker.Name;
                                        replacemember.Ordinal = dynid.Ordinal;

                                        // The supervisor variants swap the resolved user for that
                                        // user's manager; the assignee/completer variants keep the
                                        // user.
                                        if (dynid.ID == (int)workflow.ContactType.TaskAssigneeSupervisor || dynid.ID == (int)workflow.ContactType.TaskCompleterSupervisor)
                                        {
                                            replacemember.SID = asker.ManagerSID;
                                            replacemember.Name = asker.ManagerName;
                                        }

                                        // An empty SID, such as a user with no manager, adds no
                                        // member.
                                        if (!String.IsNullOrEmpty(replacemember.SID))
                                        {
                                            if (!individuals.Exists(m => m.SID == replacemember.SID))
                                            {
                                                individuals.Add(replacemember);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                    }

                    // Runs after every placeholder is processed, so unresolvable placeholders also
                    // vanish instead of staying as Dynamic entries.
                    individuals.RemoveAll(g => g.ContactType == workflow.ContactType.Dynamic);
                }
            }

            /// <summary>
            /// Returns sText with every &lt;pf ...&gt; tag replaced by its prefill value for the
            /// given instance and thread; text without tags comes back unchanged without calling
            /// the task engine.
            /// </summary>
            public string ProcessStringWithPrefills(string sText, string instance_sid, string thread_sid)
            {
                // Null and empty input are returned as they are.
                if (String.IsNullOrEmpty(sText)) return sText;

                var result = sText;

                // The tag pattern matches from "<pf" plus whitespace up to the first ">", and the
                // attribute pattern takes the quoted prefill value inside a matched tag.
                string tagpattern = "<pf\\s[^>]*>";    // find tags in the text: <pf prefill="Task_Input|NameField" />
                string prefillpattern = "prefill=['\"][^\"']*['\"]";// find prefill attribute in the tags: attribute prefill="Task_Input|NameField|*fieldsid*"
                Regex tagregex = new Regex(tagpattern);
                Regex prefillregex = new Regex(prefillpattern);

                var matches = tagregex.Matches(sText);  // matching tags to list

                List<TaskPrefill> prefills = new List<TaskPrefill>();

                var matchcnt = 0;
                foreach (Match match in matches)
                {
                    // Splits on the first "=" only, strips both kinds of quote, then splits on
                    // "|". Example: prefill="Task_Input|NameField" gives ["Task_Input",
                    // "NameField"]. A tag without a prefill attribute or with fewer than two parts
                    // has no element at index 1 here.
                    var tprefill = prefillregex.Match(match.Value).Value.Split(new char[] { '=' }, 2)[1].Replace("\"", "").Replace("'", "").Split('|');  // Task_Input|NameField|*fieldsid*
                    // Ordinal records the tag's position; a third part, when present, names a
                    // specific task to read from, otherwise TaskSID stays null.
                    TaskPrefill tpre = new TaskPrefill() { Ordinal = matchcnt, PrefillType = tprefill[0], PrefillField = tprefill[1], TaskSID = tprefill.Length > 2 ? tprefill[2] : null };
                    prefills.Add(tpre);
                    matchcnt++;
                }
                var tagcnt = 0;

                // When no tag matched, the engine is not called and the original text is returned.
                if (matchcnt > 0)
                {
                    // The engine is asked for the values with no specific task and no branch, so
                    // it resolves them from the instance and thread alone.
                    prefills = this._taskEngine.SetPrefillValues(prefills, instance_sid, null /*newest task sid*/, thread_sid, null /*branch */) as List<TaskPrefill>;

                    // Replace calls the evaluator once per match in the same left-to-right order
                    // as Matches above, which is why a running counter can pair each tag with its
                    // prefill.
                    result = tagregex.Replace(sText, me =>
                    {
                        // Each match takes the next prefill, so the pairing holds only while
                        // SetPrefillValues returns the list in the same count and order as the
                        // tags; prefills[tagcnt - 1] below is this same entry.
                        var tp = prefills[tagcnt++];

                        // specialretvalues
                        if (tp.Value != null)
                        {
                            // ContactSearch values hold comma-separated contact SIDs; each one is
                            // looked up and its name used, and SIDs with no contact are skipped.
                            if (tp.Meta2 == "ContactSearch" && prefills[tagcnt - 1].Value != null)// replace contact sids with their names
                            {
                                var cmgr = new Contact.ContactService(this._token);
                                var sids = prefills[tagcnt - 1].Value.ToString().Split(',');
                                String sRet = "";
                                foreach (var s in sids)
                                {
                                    var c = cmgr.Select(s).FirstOrDefault();
                                    if (c != null)
                                    { sRet += c.Name + ","; }
                                }
                                // Drops the trailing comma left by the loop. Example: "Ann,Bob,"
                                // becomes "Ann,Bob"; when no contact was found the result is an
                                // empty string.
                                if (sRet.Length > 0) sRet = sRet.Substring(0, sRet.Length - 1);

                                return sRet;// returns names
                            }
                            else if (tp.DataType == DataType.DateTime && tp.PrefillType == "Task_Input" && tp.Value != null) // format dates
                            {
                                // Task_Input dates use the data instance's global date format, or
                                // the short date pattern of the token's locale when none is set.
                                var format = this._token.GetDataInstance().GlobalDateFormat;
                                if (String.IsNullOrEmpty(format)) format = new System.Globalization.CultureInfo(this._token.Locale).DateTimeFormat.ShortDatePattern;
                                // The stored value is parsed back into a DateTime before
                                // formatting, so it must be in a form DateTime.Parse accepts.
                                var date = DateTime.Parse(prefills[tagcnt - 1].Value.ToString());
                                return date.ToString(format);
                            }
                            return prefills[tagcnt - 1].Value.ToString();
                        }
                        // A prefill with no value removes the tag and leaves nothing in its place.
                        return "";
                    });
                }
                return result;
            }

            /// <summary>
            /// Runs the post-completion steps in order: milestone, request name, then Redis
            /// publish. An exception in any step stops the later ones, is written to
            /// taskcompletion.log and the error log, and gives false; the boolean results of the
            /// first two steps are not checked.
            /// </summary>
            public bool FinishTaskCompletionActions(InstanceTask iTask, Instance instance)
            {
                try
                {
                    this.SetCompletionMilestone(iTask);
                    this.UpdateRequestName(iTask);
                    PublishTaskCompletionToRedis(instance, iTask);
                }
                catch (Exception e1)
                {
                    DebugMesssage("error in task completion " + e1.Message, "taskcompletion.log");
                    LogError(e1);
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Renames the instance from the task's DynamicRequestName template, resolving its
            /// prefill tags against the task's own instance and thread.
            /// </summary>
            public bool UpdateRequestName(InstanceTask iTask)
            {
                // No template means no rename and a false result.
                if (String.IsNullOrEmpty(iTask.BaseTask.DynamicRequestName)) return false;

                this.UpdateInstanceName(iTask.InstanceSID, this.ProcessStringWithPrefills(iTask.BaseTask.DynamicRequestName, iTask.InstanceSID,iTask.ThreadSID));

                return true;
            }

            /// <summary>
            /// Writes the task's MilestoneText to the instance only when SetMilestone is true;
            /// otherwise returns false and changes nothing.
            /// </summary>
            public bool SetCompletionMilestone(InstanceTask itask)
            {
                if (itask.BaseTask.SetMilestone == false) return false;

                this.UpdateMilestone(itask.InstanceSID, itask.BaseTask.MilestoneText);

                return true;
            }

            /// <summary>
            /// Notifies Parent Instance/Any Children and Task of Instance Completion
            /// </summary>
            /// <param name="instance"></param>
            /// <param name="children"></param>
            /// <returns></returns>
            public bool NotifyParentsChildrenAndTaskOfCompletion(Instance instance, List<Instance> children, bool bNotifyParent)
            {

                // returns the task to its calling BaseTask 
                // terminate tasks for SubInstance scenario
                // Terminate them by notifiying parent of being completed.
                if (!String.IsNullOrEmpty(instance.ParentTaskSID) && IsRealParentSID(instance.ParentSID))
                {
                    // Runs only for an instance started from a parent task whose parent SID is a
                    // real one according to IsRealParentSID; the parent task is loaded as a
                    // recipient task record.
                    var r = new InstanceRecipientTask.InstanceRecipientTaskService(this._token);
                    var returntask = r.Select(instance.ParentTaskSID);
                    // Only a parent task whose base task has this one fixed task type is sent back
                    // through the engine; other parent tasks are left alone.
                    if (returntask != null && returntask.BaseTask != null && returntask.BaseTask.TaskTypeSID == "30baf3f9-59a2-4288-a1ce-e139447ff39e")
                    {
                        // The single parameter names the script the engine runs when it executes
                        // the parent task.
                        var serviceparams = new object[][] { new object[] { "script_completetaskafterprocess" } };
                        TaskEngine taskEngine = new TaskEngine(this._token);

                        returntask = taskEngine.ExecTaskInEngine(returntask, serviceparams, TaskAction.Execute) as InstanceRecipientTask;
                    }
                }

                // notify parent of my status!
                if (bNotifyParent)
                {
                    // Only a CHILD_FIRST child can complete its parent; the parent is reloaded so
                    // the checks use its stored state.
                    if (instance.ParentSID != null && instance.CompletionRequirement == InstanceCompletionReqs.CHILD_FIRST)
                    {
                        Instance parentinstance = this.Select(instance.ParentSID);
                        List<Instance> pfchildren = this.ListLaunchedRequestChildren(parentinstance.SID, false);
                        // The parent closes only if it is still Pending and all its own
                        // dependencies are met, including other CHILD_FIRST children being
                        // Completed.
                        if (parentinstance.State == InstanceState.Pending && this.CanCompleteBasedOnParentChildRelationships(parentinstance, pfchildren))
                        {
                            parentinstance.EndDate = System.DateTime.UtcNow;
                            parentinstance.State = InstanceState.Completed;
                            this.Update(parentinstance);

                            // Recursing with bNotifyParent true lets completion climb the chain: a
                            // completed parent can in turn complete its own CHILD_FIRST parent,
                            // and its PARENT_FIRST children are closed by the same call.
                            this.NotifyParentsChildrenAndTaskOfCompletion(parentinstance, pfchildren, true);
                        }

                    }
                }

                // children's completion
                // notify any children that I am complete

                if (children != null && children.Count > 0)
                {
                    // Each child is checked against the passed list, but reloaded below so its
                    // current state decides whether it is closed.
                    for (int i = 0; i < children.Count; i++)
                    {
                        // Only children whose requirement is PARENT_FIRST are closed together
                        // with this instance. Other children keep their state.
                        if (InstanceCompletionReqs.PARENT_FIRST == children[i].CompletionRequirement)
                        {
                            // Only a child still Pending is completed, so already finished
                            // children are not rewritten.
                            Instance childinstance = this.Select( children[i].SID);
                            if (childinstance.State == InstanceState.Pending)
                            {
                                childinstance.EndDate = System.DateTime.UtcNow;
                                childinstance.State = InstanceState.Completed;
                                this.Update(childinstance);
                                List<Instance> pfchildinst = this.ListLaunchedRequestChildren(childinstance.SID, false);

                                // Passing false stops the child from notifying this instance
                                // again, while its own PARENT_FIRST children are still closed
                                // through the children loop.
                                NotifyParentsChildrenAndTaskOfCompletion(childinstance, pfchildinst, false);
                            }
                        }
                    }
                }

                // Always true; whether anything was completed is not reported.
                return true;
            }

            /// <summary>
            /// Determines if a Request can become completed based on its parent/child relationships.
            /// </summary>
            /// <param name="instance"></param>
            /// <param name="children"></param>
            /// <returns></returns>
            private bool CanCompleteBasedOnParentChildRelationships(Instance instance, List<Instance> children)
            {
                // An instance with no children and no parent has nothing to wait for and can
                // complete at once.
                if (children == null || children.Count == 0)
                {
                    // no children to worry about
                    // check parent
                    if (instance.ParentSID == null)
                    {
                        return true;
                    }
                }

                // if children, make sure all their completion reqs are met..
                if (children != null && children.Count > 0)
                {
                    // Any CHILD_FIRST child not yet Completed blocks completion; children with
                    // other requirements never do.
                    for (int i = 0; i < children.Count; i++)
                    {
                        if (InstanceCompletionReqs.CHILD_FIRST == children[i].CompletionRequirement)
                        {
                            if (InstanceState.Completed != children[i].State)
                            {
                                return false;
                            }
                        }
                    }
                }
                // A PARENT_FIRST instance also waits for its parent to be Completed; the parent is
                // read fresh from the store.
                if (instance.ParentSID != null && instance.CompletionRequirement == InstanceCompletionReqs.PARENT_FIRST)
                {
                    Instance r = this.Select(instance.ParentSID);
                    if (InstanceState.Completed != r.State)
                    {
                        return false;
                    }
                }

                // Reached when no blocking child or parent was found, including an instance that
                // has a parent but no children.
                return true;
            }

            /// <summary>
            /// Children are the instances whose parent is instance_sid; with bViewableOnly set,
            /// only those whose SeeRelatives contains "1" are returned.
            /// </summary>
            public List<Instance> ListLaunchedRequestChildren(string instance_sid, bool bViewableOnly)
            {
                return ListLaunchedRequestRelatives(true, instance_sid, null, bViewableOnly);
            }
            /// <summary>
            /// Siblings share parent_sid; the instance itself is excluded, and with bViewableOnly
            /// only those whose SeeRelatives contains "3" are returned.
            /// </summary>
            public List<Instance> ListLaunchedRequestSiblings(string instance_sid, string parent_sid, bool bViewableOnly)
            {
                return ListLaunchedRequestRelatives(false, instance_sid, parent_sid, bViewableOnly);
            }

            /// <summary>
            /// Builds both lists from one query on the parent GUID, skipping deleted rows; a query
            /// failure is logged and whatever rows were read before it are returned.
            /// </summary>
            private List<Instance> ListLaunchedRequestRelatives(bool getchildren, string instance_sid, string parent_sid, bool bViewableOnly)
            {
                // A missing parent, or one of the fixed SIDs that IsRealParentSID rejects, has no
                // real siblings, so an empty list is returned without a query.
                if (!getchildren)
                {
                    if (!IsRealParentSID(parent_sid))
                    {
                        return new List<Instance>();
                    }
                }

                DataService sds = new DataService(this._token);
                DataTable dt = new DataTable();
                List<Instance> arr = new List<Instance>();

                // SeeRelatives is a string of flag characters, so membership is a Contains test.
                // Example: "1200" passes the child check for "1" but fails the sibling check for
                // "3".
                String seerelativesmask = "1";

                String sSql = "SELECT *  FROM VW_INSTANCE WHERE PARENT_INSTANCE_GUID = @instance_guid AND INSTANCE_DELETED_DATE IS NULL";
                if (getchildren)
                {
                    sds.Provider.AddParameter("@instance_guid", DbType.Guid, instance_sid);
                }
                else
                {
                    sds.Provider.AddParameter("@instance_guid", DbType.Guid, parent_sid);
                    // For siblings the query parameter is the parent's GUID rather than this
                    // instance's.
                    seerelativesmask = "3";
                }

                try
                {
                    foreach (DataRow r in sds.Provider.DataTable(sSql).Rows)
                    {
                        Instance i = GetInstanceDataRow(r);
                        // For siblings the query returns this instance too, so it is dropped here.
                        if (i.SID == instance_sid) continue;
                        if (bViewableOnly && !i.SeeRelatives.Contains(seerelativesmask)) continue;
                        arr.Add(i);
                    }
                }
                catch (Exception ex)
                {
                    // The SQL text is logged with the error, and the caller gets the partial list
                    // instead of an exception.
                    LogError(ex, sSql);
                }
                return arr;
            }

            /// <summary>
            /// Links an existing request under request_sid by updating the child's row, giving it
            /// NO_DEPENDENCIES and a default SeeRelatives value.
            /// </summary>
            public bool AddChild(string request_sid, String child_sid)
            {
                // A child can have only one parent; relinking throws rather than silently
                // replacing the existing parent.
                if (this.Select(child_sid).ParentSID != null)
                    throw new Exception("The child request already has a parent.");

                String sSql = @"UPDATE INSTANCE
                          SET PARENT_INSTANCE_GUID = @parent_sid ,COMPLETION_REQ = @completion_req, 
                            SEE_RELATIVES = @see_relatives, MODIFIED_DATE = @modified_date, MODIFIED_BY = @modified_by
                      WHERE INSTANCE_GUID = @child_guid";

                DataService sds = new DataService(this._token);
                sds.Provider.AddParameter("@parent_sid", DbType.Guid, request_sid);
                sds.Provider.AddParameter("@child_guid", DbType.Guid, child_sid);

                // A newly linked child starts with no completion dependency, so it neither blocks
                // nor is closed by its parent's completion until this is changed.
                sds.Provider.AddParameter("@completion_req", DbType.String, InstanceCompletionReqs.NO_DEPENDENCIES.ToString());
                // "1200" contains "1" but not "3", so the child shows in viewable child lists but
                // not in viewable sibling lists.
                sds.Provider.AddParameter("@see_relatives", DbType.String, "1200");

                sds.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
                sds.Provider.AddParameter("@modified_by", DbType.Guid, this._token.UserID);

                try
                {
                    sds.Provider.ExecuteNonQuery(sSql);
                }
                catch (Exception ex)
                {
                    LogError(ex, sSql);
                    // A database failure is logged and reported as false; the parent check above
                    // throws instead.
                    return false;
                }

                return true;
            }

            /// <summary>
            /// A SID counts as a real parent unless it is null, empty or one of three fixed
            /// identifiers.
            /// </summary>
            public static bool IsRealParentSID(string parent_sid)
            {
                if (String.IsNullOrEmpty(parent_sid)) return false;
                // Upper-casing makes the comparison with the fixed identifiers case-insensitive.
                var sid = parent_sid.ToUpper();

                // These three values are treated as having no parent.
                if (sid == "9E04CBB6-67F2-439D-8EF3-D7C304929096" || sid == "73960806-1794-4D56-8FFF-B99254746200" ||
                    sid == "3F481E74-4890-4449-B3AC-2FB0D4219241") return false;

                return true;
            }

            /// <summary>
            /// Return a list of pending Instances that will determine this Instance's Completion.
            /// </summary>
            /// <param name="instance_sid"></param>
            /// <returns></returns>
            public List<Instance> GetPendingInstances(String instance_sid)
            {
                // Lists what still blocks this instance: its incomplete parent when it is
                // PARENT_FIRST, then every CHILD_FIRST child not yet Completed.
                Instance instance = this.Select(instance_sid);
                List<Instance> children = this.ListLaunchedRequestChildren(instance_sid, false);
                List<Instance> reqsarr = new List<Instance>();

                if (children == null || children.Count == 0)
                {
                    // no children to worry about
                    // check parent
                    if (instance.ParentSID == null)
                    {
                        // Null rather than an empty list means the instance has neither children
                        // nor a parent, so callers must check for null separately from an empty
                        // result.
                        return null;
                    }
                }

                // The parent is listed first, followed by any blocking children.
                if (instance.ParentSID != null && instance.CompletionRequirement == InstanceCompletionReqs.PARENT_FIRST)
                {
                    Instance r = this.Select(instance.ParentSID);
                    if (InstanceState.Completed != r.State)
                    {
                        reqsarr.Add(r);
                    }
                }

                if (children != null && children.Count > 0)
                {
                    for (int i = 0; i < children.Count; i++)
                    {
                        if (InstanceCompletionReqs.CHILD_FIRST == children[i].CompletionRequirement)
                        {
                            if (InstanceState.Completed != children[i].State)
                            {
                                // Each blocking child is reloaded by SID, so the returned objects
                                // carry full current data rather than the list rows.
                                Instance c = this.Select(children[i].SID);
                                reqsarr.Add(c);
                            }
                        }
                    }
                }

                // An empty list means the instance has relatives but none currently block it.
                return reqsarr;
            }
            /// <summary>
            /// Returns a list of all comments for an Instance.
            /// </summary>
            /// <param name="instance_sid">The SID of the Instance.</param>
            /// <returns></returns>
            public List<Instance.Comment> ListComments(string instance_sid)
            {
                // Permission filtering is on, so private comments the user may not see are left
                // out.
                return this.ListComments(instance_sid, true);
            }
            /// <summary>
            /// Returns every non-deleted comment with permission checks off, so private messages
            /// are included as stored.
            /// </summary>
            public List<Instance.Comment> ListAllComments(string instance_sid)
            {
                return this.ListComments(instance_sid, false);
            }
            /// <summary>
            /// Returns a list of all comments for an Instance.
            /// </summary>
            /// <param name="instance_sid">SID for the Instance.</param>
            /// <param name="bCheckPermissions">
            /// If TRUE, then hides the comment message and returns all comment with
            /// "Private Comment" for the message of private comments
            /// </param>
            /// <returns></returns>
            public List<Instance.Comment> ListComments(string instance_sid, bool bCheckPermissions)
            {
                // Admins get no special treatment through this overload, so hidden private
                // comments are dropped for them too.
                return this.ListComments(instance_sid, bCheckPermissions, false);
            }

            /// <summary>
            /// Loads non-deleted comments with commenter name and attachment count; with permission
            /// checks on, private comments are filtered per user, and bShowAdminsAll lets admins
            /// see them with the message masked.
            /// </summary>
            public List<Instance.Comment> ListComments(string instance_sid, bool bCheckPermissions, bool bShowAdminsAll)
            {
                DataService sds = new DataService(this._token);
                DataTable dt = new DataTable();
                List<Instance.Comment> arr = new List<Instance.Comment>();

                bool bIsAdmin = false;

                // The admin lookup happens only when both flags are set, so it costs nothing in
                // the other overloads.
                if (bCheckPermissions & bShowAdminsAll)
                {
                    var currentContact = new Contact.ContactService(this._token).Select(this._token.UserID).FirstOrDefault();
                    // A user counts as admin when the contact's Group string contains this fixed
                    // group identifier, compared after upper-casing.
                    if (!String.IsNullOrEmpty(currentContact.Group) && currentContact.Group.ToUpper().Contains("A03BDD24-A0BA-4071-9A5B-2833C865EC3D"))
                        bIsAdmin = true;
                }

                var sSql = @"SELECT     INSTANCE_COMMENT.INSTANCE_COMMENT_GUID, INSTANCE_COMMENT.INSTANCE_GUID, INSTANCE_COMMENT.SUBJECT, 
                            INSTANCE_COMMENT.MESSAGE, INSTANCE_COMMENT.ORIG_THREAD_GUID, INSTANCE_COMMENT.RESPONSE_GUID, 
                            INSTANCE_COMMENT.PRIVATE, INSTANCE_COMMENT.HAS_RECIPIENTS, INSTANCE_COMMENT.EMAIL, INSTANCE_COMMENT.CREATED_DATE, 
                            INSTANCE_COMMENT.CREATED_BY, INSTANCE_COMMENT.DELETED_DATE, INSTANCE_COMMENT.DELETED_BY, 
                            VW_CONTACTS.NAME AS COMMENTBYNAME,
                            (select count(*) from attachments where owner_guid = instance_comment.instance_comment_guid) attachment_count             
                            FROM         INSTANCE_COMMENT INNER JOIN
                            VW_CONTACTS ON INSTANCE_COMMENT.CREATED_BY = VW_CONTACTS.CONTACT_GUID 
                        WHERE INSTANCE_COMMENT.INSTANCE_GUID = @instance_guid and instance_comment.DELETED_DATE is null ";

                sds.Provider.AddParameter("@instance_guid", DbType.Guid, instance_sid);
                try
                {
                    // Each comment row triggers one more query for its recipients.
                    foreach (DataRow r in sds.Provider.DataTable(sSql).Rows)
                    {
                        Instance.Comment c = this.GetCommentFromDataRow(r);
                        c.InstanceSID = instance_sid;
                        // Recipients are loaded before the privacy check because being a recipient
                        // grants access to a private comment.
                        c.Recipients = this.GetCommentRecipients(c);

                        // if this is a private comment, and
                        if (bCheckPermissions && c.Private)
                        {
                            // check if the logged in user should see it
                            if (c.CommenterSID == _token.UserID || c.Recipients.Exists(ct => ct.SID == _token.UserID))
                            {
                                arr.Add(c);
                            }
                            else if (bIsAdmin) // if not, check if replace message
                            {
                                // Admins who are neither commenter nor recipient see that the
                                // comment exists, but its text is replaced; other users do not
                                // receive it at all.
                                c.Message = "Private Comment";
                                arr.Add(c);
                            }
                            //else hide comment
                        }
                        else
                        {
                            arr.Add(c);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex, sSql);
                }
                return arr;
            }
            /// <summary>
            /// Maps one comment row to a Comment bound to this service's token; the caller sets
            /// InstanceSID and Recipients afterwards.
            /// </summary>
            internal Comment GetCommentFromDataRow(DataRow r)
            {
                Comment c = new Comment();
                c.SID = ParseGuid(r["INSTANCE_COMMENT_GUID"]);
                c._token = this._token;
                c.Subject = r["SUBJECT"].ToString();
                c.Message = r["MESSAGE"].ToString();
                c.ThreadSID = ParseGuid(r["ORIG_THREAD_GUID"]);
                c.ResponseSID = ParseGuid(r["RESPONSE_GUID"]);
                // Flags are stored as integer text; a DB null counts as "0", and any nonzero
                // number gives true.
                c.Private = Convert.ToBoolean(int.Parse(r["PRIVATE"] != DBNull.Value ? r["PRIVATE"].ToString() : "0"));
                c.Email = Convert.ToBoolean(int.Parse(r["EMAIL"] != DBNull.Value ? r["EMAIL"].ToString() : "0"));
                c.HasRecipients = Convert.ToBoolean(int.Parse(r["HAS_RECIPIENTS"] != DBNull.Value ? r["HAS_RECIPIENTS"].ToString() : "0"));
                c.CommentedBy = r["COMMENTBYNAME"].ToString();
                // The direct cast needs CREATED_DATE to be set on every row.
                c._commentdate = (DateTime)r["CREATED_DATE"];
                c.CommenterSID = ParseGuid(r["CREATED_BY"]);
                // A null count leaves AttachmentCount at its default.
                if (r["ATTACHMENT_COUNT"] != DBNull.Value)
                {
                    c.AttachmentCount = int.Parse(r["attachment_count"].ToString());
                }

                return c;
            }

            /// <summary>
            /// Reads the recipient contacts of one comment by joining the recipient table to
            /// contacts and converting each row through the contact service.
            /// </summary>
            private ContactList GetCommentRecipients(Comment comment)
            {
                DataService sds = new DataService(this._token);
                sds.Provider.AddParameter("@comment_sid", DbType.Guid, comment.SID);

                ContactList l = new ContactList();

                var sSql = @"SELECT CONTACT_GUID, CONTACT_ID, USER_NAME, VW_CONTACTS.EMAIL, NAME, 
                                    FIRST_NAME, LAST_NAME, MIDDLE_NAME, NT_ID,LOCALE,TIMEZONE, VW_CONTACTS.CREATED_DATE, VW_CONTACTS.MODIFIED_DATE,
                                    VW_CONTACTS.MODIFIED_BY 
                                FROM  INSTANCE_COMMENT_RECIPIENT JOIN VW_CONTACTS
                                ON RECIPIENT_GUID = CONTACT_GUID
                                WHERE INSTANCE_COMMENT_GUID = @comment_sid";

                try
                {
                    // Rows are converted one by one, so a failure partway through returns the
                    // recipients read so far.
                    foreach (DataRow r in sds.Provider.DataTable(sSql).Rows)
                    {
                        Contact m = _contactService.GetContactFromRow(r);
                        l.Add(m);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and an empty or partial list returned, so callers see no
                    // exception.
                    LogError(ex, sSql);
                }
                return l;
            }
            /// <summary>
            /// Add a comment to database
            /// </summary>			
            /// <returns></returns>
            /// 
            public Instance.Comment InsertComment(Comment comment, String instance_sid)
            {
                // Writes a new comment row for instance_sid using the SID, thread, response, text
                // and flags already on comment; the author is the token's user and the date is UTC
                // now.
                DataService sds = new DataService(this._token);
                DataTable dt = new DataTable();

                var sSql = @"INSERT INTO INSTANCE_COMMENT
                              (INSTANCE_COMMENT_GUID,INSTANCE_GUID,ORIG_THREAD_GUID, RESPONSE_GUID, SUBJECT, MESSAGE, PRIVATE,EMAIL, HAS_RECIPIENTS,CREATED_DATE,CREATED_BY)
                              VALUES
                              (@instance_comment_guid, @instance_guid,@thread_guid,@response_guid,@subject,@message,@private,@email,@has_recipients,@created_date,@created_by)";

                // The comment SID comes from the caller, so comment.SID must be set before the
                // insert.
                sds.Provider.AddParameter("@instance_comment_guid", DbType.Guid, ParseGuid(comment.SID));
                sds.Provider.AddParameter("@instance_guid", DbType.Guid, instance_sid);
                sds.Provider.AddParameter("@thread_guid", DbType.Guid, comment.ThreadSID);
                sds.Provider.AddParameter("@response_guid", DbType.Guid, comment.ResponseSID);
                sds.Provider.AddParameter("@subject", DbType.String, comment.Subject);
                sds.Provider.AddParameter("@message", DbType.String, comment.Message);
                // The boolean flags are written as 0 or 1, matching how GetCommentFromDataRow
                // reads them back.
                sds.Provider.AddParameter("@private", DbType.String, Convert.ToInt32(comment.Private));
                sds.Provider.AddParameter("@email", DbType.String, Convert.ToInt32(comment.Email));
                sds.Provider.AddParameter("@has_recipients", DbType.String, Convert.ToInt32(comment.HasRecipients));
                sds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                sds.Provider.AddParameter("@created_by", DbType.Guid, this._token.UserID);
                try
                {
                    sds.Provider.ExecuteNonQuery(sSql);
                }
                catch (Exception ex)
                {
                    // A failed insert is only logged; the same comment object is returned either
                    // way.
                    LogError(ex, sSql);
                }
                return comment;
            }

            /// <summary>
            /// Soft-deletes a comment and its recipient rows by stamping the deleted date and user;
            /// rows remain in the tables.
            /// </summary>
            public void DeleteComment(String comment_sid)
            {
                DataService sds = new DataService(this._token);

                // ListComments filters on DELETED_DATE, so this update is what hides the comment
                // from every listing.
                var sSql = @"Update instance_comment set
                               deleted_date = @deleteddate,
                               deleted_by = @deleted_by
                               where instance_comment_guid = @instance_comment_guid ";
                var sSqlRcpt = @"Update instance_comment_recipient set
                               deleted_date = @deleteddate,
                               deleted_by = @deleted_by
                               where instance_comment_guid = @instance_comment_guid ";

                try
                {
                    // Keeping the parameters lets both statements below use the same comment GUID,
                    // date and user.
                    sds.Provider.DisposeParameters = false;
                    sds.Provider.AddParameter("@instance_comment_guid", DbType.Guid, ParseGuid(comment_sid));
                    sds.Provider.AddParameter("@deleteddate", DbType.DateTime, DateTime.UtcNow);
                    sds.Provider.AddParameter("@deleted_by", DbType.Guid, this._token.UserID);

                    // The comment is marked first and its recipients second; an error in the first
                    // statement skips the second, and both are logged together.
                    sds.Provider.ExecuteNonQuery(sSql);
                    sds.Provider.ExecuteNonQuery(sSqlRcpt);

                }
                catch (Exception ex)
                {
                    LogError(ex, sSql + ", " + sSqlRcpt);
                }
            }

            /// <summary>
            /// Updates a comment's message without the optional third argument.
            /// </summary>
            public int UpdateComment(string comment_sid, string message)
            {
                // The cast to string selects the overload whose third parameter is a string.
                return this.UpdateComment(comment_sid, message, (string)null);
            }
        }
    }
}
