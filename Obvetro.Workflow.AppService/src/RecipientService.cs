/*
 * Reads and changes who receives a workflow task, both on the task definition
 * (PROCESS_TASK_RECIPIENT) and on running instance tasks (INSTANCE_RECIPIENT_TASK). Read methods
 * run one query each and turn every row into a Recipient through GetGroupMemberFromDataRow, which
 * copes with the different column sets of the definition and instance views. IndividualList
 * flattens groups and roles into single users by recursing through the group and role services.
 * Add and remove methods check for a live row before inserting and soft-delete through
 * DELETED_DATE; the instance variants also adjust the instance task's recipient counters, and
 * adding also sends mail to recipients that are not queued.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using Obvetro.Common;

namespace Obvetro.Workflow.AppService
{
    public class RecipientService : BaseService
    {
        /// <summary>
        /// The token handed to the base is what every DataService and other service created in this
        /// class is built from, so all work runs under the caller's token.
        /// </summary>
        public RecipientService(Token t)
            : base(t)
        {
        }

        /// <summary>
        /// Same as the two-argument overload with rule counts off, so RuleCount stays 0 on every
        /// returned member.
        /// </summary>
        public List<GroupMember> RecipientList(string task_id)
        {
            return RecipientList(task_id, false);
        }



        /// <summary>
        /// Returns the task's recipients ordered by ordinal, then type, then name. A query or
        /// row-mapping failure is logged and the list built so far is returned, so an error and a
        /// task without recipients can both come back as an empty list.
        /// </summary>
        public List<GroupMember> RecipientList(string task_id, bool showRuleCount)
        {

            string sql = "";
            DataService ds = new DataService(_token);
            DataTable dt = new DataTable();

            if (showRuleCount)
            {

                // The correlated subquery counts the recipient row's conditions that are not
                // soft-deleted; GetGroupMemberFromDataRow fills RuleCount only because the
                // RULE_COUNT column exists in this branch.
                sql = @" SELECT PROCESS_TASK_RECIP_GUID, RECIP_GUID, RECIP_ID, RECIP_NAME, REFERENCE_TASK_GUID, RECIP_TYPE, TASK_NAME, ORDINAL,EMAIL,
                        (SELECT COUNT(*) FROM PROCESS_TASK_RCONDITION WHERE TASK_RECIPIENT_GUID = PROCESS_TASK_RECIP_GUID AND DELETED_DATE IS NULL) RULE_COUNT
                        FROM VW_TASK_RECIPIENTS 
                               WHERE PROCESS_TASK_GUID = @task_guid ORDER BY ORDINAL, RECIP_TYPE, RECIP_NAME";
            }
            else
            {
                sql = @"SELECT PROCESS_TASK_RECIP_GUID, RECIP_GUID, RECIP_ID, RECIP_NAME, REFERENCE_TASK_GUID, RECIP_TYPE, TASK_NAME, ORDINAL,EMAIL
                        FROM VW_TASK_RECIPIENTS 
                               WHERE PROCESS_TASK_GUID = @task_guid ORDER BY ORDINAL, RECIP_TYPE, RECIP_NAME";
            }

            // task_id is bound as a Guid for whichever of the two queries was chosen above.
            ds.Provider.AddParameter("@task_guid", DbType.Guid, task_id);
            List<GroupMember> members = new List<GroupMember>();
            try
            {
                foreach (DataRow r in ds.Provider.DataTable(sql).Rows)
                {
                    GroupMember member = GetGroupMemberFromDataRow(r);
                    members.Add(member);
                }
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }

            return members;
        }



        /// <summary>
        /// Loads the task to get its ProcessID, reads the raw recipient rows (ordered by type and
        /// name, not by ordinal), and passes both to the flattening overload so roles are resolved
        /// for that process.
        /// </summary>
        public List<GroupMember> IndividualList(string task_id)
        {
            DataService ds = new DataService(_token);
            Task.TaskService ts = new Task.TaskService(_token);
            // Only the first task returned by Select is used; its ProcessID scopes role membership
            // below.
            Task t = ts.Select(task_id)[0];

            string sql = @"SELECT PROCESS_TASK_RECIP_GUID, RECIP_GUID, RECIP_ID, RECIP_NAME, RECIP_TYPE, REFERENCE_TASK_GUID, TASK_NAME, ORDINAL, EMAIL
                          FROM VW_TASK_RECIPIENTS
                           WHERE PROCESS_TASK_GUID = @task_guid ORDER BY RECIP_TYPE, RECIP_NAME";


            ds.Provider.AddParameter("@task_guid", DbType.Guid, task_id);
            List<GroupMember> members = new List<GroupMember>();
            try
            {
                foreach (DataRow r in ds.Provider.DataTable(sql).Rows)
                {
                    // the extracted members will have the process task recip guid and the parent info passed in
                    GroupMember member = GetGroupMemberFromDataRow(r);
                    members.Add(member);
                }
            }
            catch (Exception ex)
            {
                // A failed query is logged and flattening goes on with whatever rows were read
                // before the failure.
                LogError(ex, sql);
            }



            return this.IndividualList(members, t.ProcessID);
        }



        /// <summary>
        /// Builds a flat list of users in input order. User and Dynamic entries are kept as they
        /// are, deduplicated on SID plus ReferenceObjectSID; every other entry goes through
        /// ExtractIndividuals. A duplicate user lands there too, but being neither a Group nor a
        /// Role it expands to no members and adds nothing.
        /// </summary>
        public List<GroupMember> IndividualList(List<GroupMember> groupmemberlist, string process_sid)
        {
            List<GroupMember> users = new List<GroupMember>();

            foreach (GroupMember member in groupmemberlist)
            {

                if ((member.ContactType == ContactType.User || member.ContactType == ContactType.Dynamic) && !(users.Exists(delegate(GroupMember m) { return m.SID == member.SID && m.ReferenceObjectSID == member.ReferenceObjectSID; })))
                {
                    users.Add(member);
                }
                else
                {
                    this.ExtractIndividuals(member, users, process_sid);
                }
            }

            return users;
        }


        //recursive method for extracting members
        private void ExtractIndividuals(GroupMember member, List<GroupMember> list, string process_sid)
        {
            // Only Group and Role entries are expanded; any other type leaves this list empty, so
            // the loop below does nothing for it.
            List<GroupMember> members = new List<GroupMember>();
            if (member.ContactType == ContactType.Group)
            {
                Group.GroupService gs = new Group.GroupService(_token);
                members = gs.MemberList(member.SID);

            }
            else if (member.ContactType == ContactType.Role)
            {
                Role.RoleService rs = new Role.RoleService(_token);

                // Role members are looked up against the process id passed down from
                // IndividualList.
                members = rs.MemberList(member.SID, ObjectType.Process, process_sid);

            }
            foreach (GroupMember m in members)
            {
                // Nested users are deduplicated on SID alone, unlike the top level, which also
                // compares ReferenceObjectSID. Anything that is not a new User or Dynamic entry is
                // expanded again, so nested groups and roles are walked to any depth.
                if ((m.ContactType == ContactType.User || m.ContactType == ContactType.Dynamic) && !(list.Exists(delegate(GroupMember mi) { return mi.SID == m.SID; })))
                {
                    // Users take the ordinal of the entry being expanded at this level, e.g. a
                    // recipient group at ordinal 2 adds each of its direct users with ordinal 2.
                    m.Ordinal = member.Ordinal;
                    list.Add(m);
                }
                else
                {
                    ExtractIndividuals(m, list, process_sid);
                }

            }

            
        }

        /// <summary>
        /// Lists live tasks on which the contact is a direct recipient of type User, ordered by
        /// process name; group, role and dynamic assignments do not match. Each Task holds the task
        /// guid and task name, and ProcessID holds the process name. Errors go back to the caller
        /// instead of being logged.
        /// </summary>
        public TaskList ListDirectlyAssignedTasks(string contact_sid)
        {
            TaskList taskList = new TaskList();
            DataService ds = new DataService(_token);
            try
            {
                string sqlTask = @"SELECT process_task_recipient.process_task_guid, process_task.task_name, process.process_name
                              FROM process_task_recipient, process_task, process
                              WHERE process_task_recipient.process_task_guid = process_task.process_task_guid AND 
                             recip_guid = @recipGUID AND recip_type = @recipType AND  
                              process.process_guid = process_task.process_guid AND
                              process_task_recipient.DELETED_DATE IS NULL AND 
                             process_task.DELETED_DATE IS NULL AND
                               process.DELETED_DATE IS NULL 
                               ORDER BY process.process_name ";

                ds.Provider.AddParameter("@recipGUID", DbType.Guid, contact_sid);
                ds.Provider.AddParameter("@recipType", DbType.String, ContactType.User.ToString());

                foreach (DataRow rdr in ds.Provider.DataTable(sqlTask).Rows)
                {
                    Task t = new Task();
                    t.SID = ParseGuid(rdr["process_task_guid"]);
                    t.Name = rdr["task_name"] as String;
                    t.ProcessID = rdr["process_name"] as String;
                    taskList.Add(t);

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return taskList;
        }


        /// <summary>
        /// Adds each member as a recipient of the task definition unless a live row already exists.
        /// Returns the result of the most recent insert attempted (0 if it failed), or 0 when every
        /// member already existed.
        /// </summary>
        public Object AddMembers(List<GroupMember> members, string task_id)
        {
            string sql = "";
            DataService ds = new DataService(_token);
            int update = 0;
            DateTime dt = DateTime.UtcNow;

            foreach (GroupMember m in members)
            {
                ds.Provider.AddParameter("@task_guid", DbType.Guid, task_id);
                ds.Provider.AddParameter("@member_guid", DbType.Guid, m.SID);
                string recipSql = @"SELECT count(*) FROM PROCESS_TASK_RECIPIENT WHERE PROCESS_TASK_GUID = @task_guid  AND RECIP_GUID = @member_guid AND REFERENCE_TASK_GUID IS NULL AND DELETED_DATE IS NULL";
                // Dynamic members with a reference task count as existing only when that reference
                // matches; all other members match only rows without a reference task, so one
                // contact can be both a plain and a dynamic recipient.
                if (m.ReferenceObjectSID != string.Empty && m.ContactType == ContactType.Dynamic)
                {
                    ds.Provider.AddParameter("@task_reference_guid", DbType.Guid, m.ReferenceObjectSID);
                    recipSql = @"SELECT count(*) FROM PROCESS_TASK_RECIPIENT WHERE PROCESS_TASK_GUID = @task_guid  AND RECIP_GUID = @member_guid AND REFERENCE_TASK_GUID = @task_reference_guid AND DELETED_DATE IS NULL";
                }
                // Inserts only when the count is 0, so calling again with the same members adds
                // nothing.
                if (Convert.ToInt32(ds.Provider.GetSingleItem(recipSql)) == 0)
                {
                    ds.Provider.AddParameter("@created_date", DbType.DateTime, dt);
                    ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
                    // Task and member are bound again along with the insert's other values, so the
                    // insert does not depend on the values added for the count query.
                    ds.Provider.AddParameter("@task_guid", DbType.Guid, task_id);
                    ds.Provider.AddParameter("@member_guid", DbType.Guid, m.SID);
                    ds.Provider.AddParameter("@task_reference_guid", DbType.Guid, m.ReferenceObjectSID);
                    // Reuses the member's BaseObjectSID as the new row's key when one is set, for
                    // example on a member read back from RecipientList; otherwise a fresh Guid is
                    // generated.
                    ds.Provider.AddParameter("@recipient_guid", DbType.Guid, string.IsNullOrEmpty(m.BaseObjectSID) ? System.Guid.NewGuid().ToString() : m.BaseObjectSID);
                    ds.Provider.AddParameter("@contact_type", DbType.String, m.ContactType.ToString());
                    ds.Provider.AddParameter("@ordinal", DbType.Int32, m.Ordinal);
                    sql = @"INSERT INTO PROCESS_TASK_RECIPIENT 
                                        (PROCESS_TASK_RECIP_GUID,RECIP_GUID, RECIP_TYPE, REFERENCE_TASK_GUID, PROCESS_TASK_GUID, ORDINAL, CREATED_DATE, CREATED_BY)
                                         VALUES
                                        (@recipient_guid,@member_guid,@contact_type,@task_reference_guid,@task_guid, @ordinal, @created_date, @created_by)";
                    try
                    {
                        update = ds.Provider.ExecuteNonQuery(sql);
                    }
                    catch (Exception ex)
                    {
                        // A failed insert is logged and the loop moves on to the next member.
                        LogError(ex, sql);
                        update = 0;
                    }
                }
            }

            return update;
        }

        /// <summary>
        /// Soft-deletes each member's live recipient row, stamping DELETED_DATE and DELETED_BY with
        /// one timestamp shared by all members. Returns the affected row count for the last member
        /// only.
        /// </summary>
        public Object RemoveMembers(List<GroupMember> members, string task_id)
        {
            string sql = "";
            DataService ds = new DataService(_token);

            DateTime dt = DateTime.UtcNow;
            int update = 0;
            foreach (GroupMember m in members)
            {

                ds.Provider.AddParameter("@deleted_date", DbType.DateTime, dt);
                ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);
                ds.Provider.AddParameter("@task_guid", DbType.Guid, task_id);
                ds.Provider.AddParameter("@member_guid", DbType.Guid, m.SID);

                sql = @"UPDATE PROCESS_TASK_RECIPIENT SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by               
                                    WHERE PROCESS_TASK_GUID = @task_guid AND  RECIP_GUID = @member_guid AND DELETED_DATE IS NULL";
                // Uses the same reference-task rule as AddMembers, so removing a plain contact
                // leaves its dynamic rows in place and the other way round.
                if (m.ReferenceObjectSID != string.Empty && m.ContactType == ContactType.Dynamic)
                {
                    sql += " AND REFERENCE_TASK_GUID = @task_reference_guid";
                    ds.Provider.AddParameter("@task_reference_guid", DbType.Guid, m.ReferenceObjectSID);
                }
                else
                {
                    sql += " AND REFERENCE_TASK_GUID IS NULL";
                }

                try
                {
                    update = ds.Provider.ExecuteNonQuery(sql);
                }
                catch (Exception ex)
                {
                    // A failure is logged and the next member is still processed.
                    LogError(ex, sql);
                    update = 0;
                }

            }
            return update;
        }

        /// <summary>
        /// Sets the ordinal of one definition recipient row, identified by its
        /// PROCESS_TASK_RECIP_GUID (the BaseObjectSID of members read from RecipientList). Failures
        /// are logged, not thrown.
        /// </summary>
        public void UpdateOrder(string RecipSID, int Ordinal)
        {
            string sql = @"update process_task_recipient set ordinal  = @ordinal
                        where process_task_recip_guid = @recip_guid";
            DataService ds = new DataService(_token);

            // int.MinValue is written as 0; any other value, negatives included, is stored as
            // given.
            if (Ordinal == int.MinValue)
            {
                Ordinal = 0;
            }
            ds.Provider.AddParameter("@ordinal", DbType.Int32, Ordinal);
            ds.Provider.AddParameter("@recip_guid", DbType.Guid, RecipSID);


            try
            {
                ds.Provider.ExecuteNonQuery(sql);
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }
        }



        /// <summary>
        /// Lists the recipients of a running instance task, skipping soft-deleted rows and those in
        /// the Reassigned state, ordered by ordinal then name. The view gives no RECIP_TYPE or
        /// TASK_NAME, so each member comes back as a User with a plain name, and BaseObjectSID
        /// holds the ITASK_RECIPIENT_GUID.
        /// </summary>
        public List<GroupMember> InstanceRecipientList(string itask_sid)
        {

            string sql = "";
            DataService ds = new DataService(_token);
            DataTable dt = new DataTable();
            sql = @"SELECT ITASK_RECIPIENT_GUID, RECIPIENT_GUID RECIP_GUID, NAME RECIP_NAME, CONTACT_ID RECIP_ID, ORDINAL,EMAIL
                    FROM VW_RECIPIENT_TASKS_W_COMPLETER 
                    WHERE ITASK_GUID = @itask_sid 
                    AND IRECIPTASK_DELETED_DATE is null
                    AND TASK_STATE <> 'Reassigned'
                    ORDER BY ORDINAL, RECIP_NAME";



            ds.Provider.AddParameter("@itask_sid", DbType.Guid, itask_sid);
            List<GroupMember> members = new List<GroupMember>();
            try
            {
                foreach (DataRow r in ds.Provider.DataTable(sql).Rows)
                {
                    GroupMember member = GetGroupMemberFromDataRow(r);
                    members.Add(member);
                }
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }

            return members;
        }

        /// <summary>
        /// Adds recipients to a running instance task. It loads the instance task and its existing
        /// recipient tasks, inserts a recipient task for each new member in ordinal order, mails
        /// those that are not queued, and then raises the instance's recipient counters by the
        /// number inserted (k).
        /// </summary>
        public Object AddInstanceMembers(List<GroupMember> members, string itask_sid)
        {
            DataService ds = new DataService(_token);
            string sql;
            int update = 0;
            DateTime dt = DateTime.UtcNow;
            InstanceTask.InstanceTaskService its = new InstanceTask.InstanceTaskService(_token);
            InstanceTask it = its.Select(itask_sid);
            InstanceRecipientTask.InstanceRecipientTaskService irts = new InstanceRecipientTask.InstanceRecipientTaskService(_token);
            InstanceRecipientTaskList irtl= irts.List(itask_sid);
            InstanceRecipientTask irt=null;
            bool copyDates=false;

            // Dates are taken from the first existing recipient task and copied onto each new one
            // only when at least one of its four dates is set, that is, differs from
            // DateTime.MinValue.
            if (irtl != null && irtl.Count > 0)
            {
                irt = irtl[0];
                if (irt.DueDate != DateTime.MinValue|| irt.ReminderDate != DateTime.MinValue || irt.ScheduledDate != DateTime.MinValue || irt.TimeoutDate != DateTime.MinValue)
                {
                    copyDates = true;
                }

            }

            // k counts the inserts made in this call and prevOrdinal holds the ordinal of the last
            // one; skipped members change neither.
            int k = 0;
            int prevOrdinal = 0;
            // Members are iterated in ordinal order, and the Queued check below compares against
            // the ordinal of the previously inserted member.
            foreach (GroupMember m in members.OrderBy(m=> m.Ordinal))
            {
                ds.Provider.AddParameter("@itask_guid", DbType.Guid, itask_sid);
                ds.Provider.AddParameter("@member_guid", DbType.Guid, m.SID);

                sql = @"SELECT count(*) FROM INSTANCE_RECIPIENT_TASK WHERE ITASK_GUID = @Itask_guid  AND RECIPIENT_GUID = @member_guid AND DELETED_DATE IS NULL";


                // Members who already hold a live recipient task on this instance are skipped.
                if (Convert.ToInt32(ds.Provider.GetSingleItem(sql)) == 0)
                {

                    InstanceRecipientTask ir = new InstanceRecipientTask();
                    ir.UserSID = m.SID;
                    ir.Ordinal = m.Ordinal;
                    ir.InstanceTaskSID = itask_sid;
                    ir.BaseTask = it.BaseTask;
                    //only set the task to queued if the processing is sequential, ordinal is greater than the previous orindal (so that it does not get set on subsequent runs through) and it is not the first ordinal
                    if (it.BaseTask.RecipientProcessing == "Sequential" && k > 0 && m.Ordinal > prevOrdinal)
                    {
                        // With Sequential processing and new members at ordinals 1, 1 and 2, the
                        // first two become Initialized (k is 0, then the ordinal does not rise
                        // above 1) and the third becomes Queued.
                        ir.TaskState = TaskState.Queued;
                    }
                    else
                    {
                        ir.TaskState = TaskState.Initialized;
                    }

                    var recip_guid = string.Empty;
                    //A recipient might not ever get created, for example they are deactivated or not a current group member
                    //We shouldn't rely on number of users in memberlist equals number of irt records
                    try
                    {
                        irts.Insert(ir);
                        recip_guid = ir.SID;
                        update = 1;

                        // The counters advance only after Insert returns without throwing, which
                        // is what the Queued test above compares against.
                        k = k + 1;
                        prevOrdinal = m.Ordinal;
                        //if there are any dates in the first recip record, set its recip dates
                        if (copyDates)
                        {
                            irts.UpdateorInsertRecipDates(recip_guid, itask_sid, ir.UserSID, irt.DueDate, irt.ReminderDate, irt.TimeoutDate, irt.ScheduledDate);
                        }

                        // Send the email only if task state is not queued, meaning
                        // if the process is sequential only send the email to the reciptask that is in the
                        // initialized state.
                        // if it's queued, the next background event will take care of sending it off when
                        // the task above it is either reassigned or completed.
                        if (ir.TaskState != TaskState.Queued)
                        {
                            string subject;
                            string bodyPlain;
                            Object bodyRich;
                            Instance.InstanceService iservice = new Instance.InstanceService(_token);
                            Instance.InstanceService i_service = new Instance.InstanceService(_token);
                            // The mail content is built from the base task, the owning instance,
                            // the thread and the new recipient task; the instance copy of the
                            // contact made below supplies the address it goes to.
                            Instance i = i_service.Select(it.InstanceSID);
                            iservice.FormatNotification(out subject, out bodyPlain, out bodyRich
                                                               , it.BaseTask, i, it.ThreadSID, ir, null);
                            Contact.ContactService cs = new Contact.ContactService(_token);
                            Contact c = cs.InsertInstanceCopy(m.SID, i.SID, ir.SID, true);

                            // An approval token is created only when the plain body holds the
                            // #appauthtoken# placeholder; otherwise the Replace below has nothing
                            // to change.
                            string appAuthToken = bodyPlain.Contains("#appauthtoken#") ? this.CreateApprovalToken(m.SID) : "";
                            //go get the from address to use
                            var fromAddress = iservice.GetFromAddressToUse(ir, i, null);

                            // The plain body gets the new recipient task's SID and the token put
                            // into its placeholders; the rich body is passed on as built.
                            SendEmailWithAttachments(it.BaseTask.EmailFormat, c.Email, subject, bodyPlain.Replace("#ireciptask_id#", ir.SID).Replace("#appauthtoken#", appAuthToken), fromAddress, bodyRich);
                        }
                    }
                    catch (Exception ex)
                    {

                        // Any failure in insert, date copy or mail ends the whole call at once
                        // with 0: later members are not processed and the instance counters are
                        // not raised, even for members already inserted in this call.
                        LogError(ex);
                        return 0;
                    }

                }//end if ds.provider

            }//foreach
            // Instance counters change only when the last insert in the loop succeeded. They grow
            // by the number of members actually inserted.
            if (update == 1)
            {
                // Non-Single tasks raise both RecipientReq and RecipientCnt by k through the task
                // service, e.g. 2 and 2 become 5 and 5 after three inserts; Single tasks raise
                // only RECIPIENT_COUNT with direct SQL.
                if (it.BaseTask.RecipientProcessing != "Single")
                {
                    it.RecipientReq = it.RecipientReq + k;
                    it.RecipientCnt = it.RecipientCnt + k;
                    its.UpdateRecipientsRequired(it);
                }
                else
                {

                    sql = @"UPDATE INSTANCE_TASK SET
                             RECIPIENT_COUNT = (RECIPIENT_COUNT + @recip_count),
                             MODIFIED_DATE = @modified_date,
                            MODIFIED_BY = @modified_by
                        WHERE ITASK_GUID = @itask_guid";
                    ds.Provider.AddParameter("@itask_guid", DbType.Guid, itask_sid);
                    ds.Provider.AddParameter("@recip_count", DbType.Int32, k);
                    ds.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
                    ds.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);
                    ds.Provider.ExecuteNonQuery(sql);
                }
            }



            // 1 when at least one member was inserted and the loop finished; 0 when nothing was
            // inserted or an insert step failed.
            return update;
        }

        public string CreateApprovalToken(string user_sid)
        {
            //We need to pass down the institution of the token, but that's the only thing we pass
            var tokenService = new OAuthService();
            // The token is bound to the caller's data instance and the given user and is limited
            // to the approval endpoint; AddInstanceMembers puts it into mail in place of
            // #appauthtoken#.
            var token = tokenService.GenerateRestrictedAccessToken(_token.GetDataInstance().ID, user_sid, new[]{Obvetro.Common.Constants.EndpointAccess.APPROVAL_ENDPOINT});
            return token;
        }

        /// <summary>
        /// Soft-deletes instance recipients and, for each removed row, its dates, data and instance
        /// contact copy. The instance counters drop by the number of recipient rows actually
        /// removed. The return value reflects the last member only.
        /// </summary>
        public Object RemoveInstanceMembers(List<GroupMember> members, string itask_sid)
        {
            string sql = "";
            DataService ds = new DataService(_token);

            DateTime dt = DateTime.UtcNow;
            int update = 0;
            int removed = 0;

            foreach (GroupMember m in members)
            {
                // The recipient row's key is read before the soft delete because this lookup
                // filters on DELETED_DATE IS NULL and would find nothing afterwards; the key
                // drives the cascade below.
                sql = "select itask_recipient_guid from instance_recipient_task WHERE ITASK_GUID = @itask_guid AND  RECIPIENT_GUID = @member_guid AND DELETED_DATE IS NULL";
                ds.Provider.AddParameter("@itask_guid", DbType.Guid, itask_sid);
                ds.Provider.AddParameter("@member_guid", DbType.Guid, m.SID);
                string recipient_guid = ParseGuid(ds.Provider.GetScalar(sql));

                ds.Provider.AddParameter("@deleted_date", DbType.DateTime, dt);
                ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);
                ds.Provider.AddParameter("@itask_guid", DbType.Guid, itask_sid);
                ds.Provider.AddParameter("@member_guid", DbType.Guid, m.SID);


                sql = @"UPDATE INSTANCE_RECIPIENT_TASK SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by               
                                    WHERE ITASK_GUID = @itask_guid AND  RECIPIENT_GUID = @member_guid AND DELETED_DATE IS NULL";

                try
                {
                    update = ds.Provider.ExecuteNonQuery(sql);
                    // removed sums the rows actually soft-deleted, so a member without a live row
                    // adds 0 and does not lower the counters.
                    removed += update;
                    // Dates, instance data and the instance contact copy are soft-deleted only
                    // when exactly one recipient row was removed, with the same timestamp and user
                    // as that row.
                    if (update == 1)
                    {
                        sql = @"UPDATE INSTANCE_RECIP_DATES SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by               
                                    WHERE ITASK_RECIPIENT_GUID = @itask_recip_guid AND DELETED_DATE IS NULL";

                        ds.Provider.AddParameter("@itask_recip_guid", DbType.Guid, recipient_guid);
                        ds.Provider.AddParameter("@deleted_date", DbType.DateTime, dt);
                        ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);
                        ds.Provider.ExecuteNonQuery(sql);
                        sql = @"UPDATE INSTANCE_DATA SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by               
                                    WHERE ITASK_RECIPIENT_GUID = @itask_recip_guid AND DELETED_DATE IS NULL";

                        ds.Provider.AddParameter("@itask_recip_guid", DbType.Guid, recipient_guid);
                        ds.Provider.AddParameter("@deleted_date", DbType.DateTime, dt);
                        ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);
                        ds.Provider.ExecuteNonQuery(sql);
                        sql = @"UPDATE INSTANCE_CONTACT SET DELETED_DATE = @deleted_date, DELETED_BY = @deleted_by               
                                    WHERE ITASK_RECIPIENT_GUID = @itask_recip_guid AND DELETED_DATE IS NULL";

                        ds.Provider.AddParameter("@itask_recip_guid", DbType.Guid, recipient_guid);
                        ds.Provider.AddParameter("@deleted_date", DbType.DateTime, dt);
                        ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);
                        ds.Provider.ExecuteNonQuery(sql);
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged and the loop goes on; rows already added to removed
                    // still lower the counters.
                    LogError(ex, sql);
                    update = 0;
                }



            }

            if (removed > 0)
            {
                InstanceTask.InstanceTaskService its = new InstanceTask.InstanceTaskService(_token);
                InstanceTask it = its.Select(itask_sid);
                // Mirrors AddInstanceMembers in reverse: removing two recipients from a non-Single
                // task with RecipientReq 5 and RecipientCnt 5 leaves 3 and 3, while a Single task
                // lowers only RECIPIENT_COUNT.
                if (it.BaseTask.RecipientProcessing != "Single")
                {

                    it.RecipientReq = it.RecipientReq - removed;
                    it.RecipientCnt = it.RecipientCnt - removed;

                    its.UpdateRecipientsRequired(it);

                }
                else
                {
                    sql = @"UPDATE INSTANCE_TASK SET
                             RECIPIENT_COUNT = (RECIPIENT_COUNT - @recip_count),
                             MODIFIED_DATE = @modified_date,
                            MODIFIED_BY = @modified_by
                        WHERE ITASK_GUID = @itask_guid";
                    ds.Provider.AddParameter("@itask_guid", DbType.Guid, itask_sid);
                    ds.Provider.AddParameter("@recip_count", DbType.Int32, removed);
                    ds.Provider.AddParameter("@modified_date", DbType.DateTime, DateTime.UtcNow);
                    ds.Provider.AddParameter("@modified_by", DbType.Guid, _token.UserID);
                    ds.Provider.ExecuteNonQuery(sql);
                }
            }
            return update;
        }

        /// <summary>
        /// Same as UpdateOrder but for an instance recipient row, keyed by ITASK_RECIPIENT_GUID;
        /// int.MinValue is again written as 0.
        /// </summary>
        public void UpdateInstanceOrder(string RecipSID, int Ordinal)
        {
            string sql = @"update instance_recipient_task set ordinal  = @ordinal
                        where itask_recipient_guid = @recip_guid";
            DataService ds = new DataService(_token);

            if (Ordinal == int.MinValue)
            {
                Ordinal = 0;
            }
            ds.Provider.AddParameter("@ordinal", DbType.Int32, Ordinal);
            ds.Provider.AddParameter("@recip_guid", DbType.Guid, RecipSID);


            try
            {
                ds.Provider.ExecuteNonQuery(sql);
            }
            catch (Exception ex)
            {
                LogError(ex, sql);
            }
        }






        //convenience method for getting a member from a data row
        private GroupMember GetGroupMemberFromDataRow(DataRow r)
        {
            // A Recipient is built so RuleCount can be set, and is returned typed as GroupMember,
            // so callers must cast to read RuleCount.
            Recipient gm = new Recipient();

            if (r.Table.Columns.Contains("PROCESS_TASK_RECIP_GUID"))
            {
                gm.BaseObjectSID = ParseGuid(r["PROCESS_TASK_RECIP_GUID"]);
            }
            // When both key columns exist, ITASK_RECIPIENT_GUID wins because it is assigned
            // second.
            if (r.Table.Columns.Contains("ITASK_RECIPIENT_GUID"))
            {
                gm.BaseObjectSID = ParseGuid(r["ITASK_RECIPIENT_GUID"]);
            }

            // RECIP_GUID, RECIP_NAME and ORDINAL are read without a column check, so every query
            // feeding this method must select them; DataRow throws for an unknown column name.
            gm.SID = ParseGuid(r["RECIP_GUID"]);
            gm.Name = r["RECIP_NAME"].ToString();
            // A non-null TASK_NAME prefixes the name, e.g. task "Approve" and recipient "Finance"
            // give "Approve: Finance".
            if (r.Table.Columns.Contains("TASK_NAME") && (r["TASK_NAME"] != DBNull.Value))
                gm.Name = r["TASK_NAME"].ToString() + ": " + gm.Name;

            // A null ORDINAL leaves Ordinal as the new object holds it.
            if (r["ORDINAL"] != DBNull.Value)
            {
                gm.Ordinal = int.Parse(r["ORDINAL"].ToString());
            }
            if (r.Table.Columns.Contains("RECIP_ID") && (r["RECIP_ID"] != DBNull.Value))
            {
                gm.ID = int.Parse(r["RECIP_ID"].ToString());
            }
            if (r.Table.Columns.Contains("REFERENCE_TASK_GUID") && (r["REFERENCE_TASK_GUID"] != DBNull.Value))
            {
                gm.ReferenceObjectSID = ParseGuid(r["REFERENCE_TASK_GUID"]);
            }
            if (r.Table.Columns.Contains("RECIP_TYPE") && (r["RECIP_TYPE"] != DBNull.Value))
            {
                // RECIP_TYPE text must match a ContactType name exactly, since this Enum.Parse
                // overload is case-sensitive and throws otherwise; a missing or null type defaults
                // to User.
                gm.ContactType = (ContactType)Enum.Parse(typeof(ContactType), r["RECIP_TYPE"].ToString());
            }
            else
            {
                gm.ContactType = ContactType.User;
            }

            // Contact is created only when an email is present.
            if (r.Table.Columns.Contains("EMAIL") && (r["EMAIL"] != DBNull.Value))
            {
                gm.Contact = new Contact();
                gm.Contact.Email = r["EMAIL"].ToString();
            }

            // RULE_COUNT comes only from RecipientList with showRuleCount and is parsed without a
            // null check, as COUNT(*) is never null.
            if (r.Table.Columns.Contains("RULE_COUNT"))
                gm.RuleCount = int.Parse(r["RULE_COUNT"].ToString());

            return gm;
        }





    }
}
