/*
 * Reads, counts, searches and logically deletes workflow requests (Instance rows), and stores
 * comment edits and comment recipients. The list and count methods build SQL through
 * QueryGenerator and append the same raw publish-status and not-cancelled condition, so list
 * results and counts select the same requests. The user-scoped variants put requester/client
 * filters at the front of the filter list and then call the general methods. SaveCommentRecipients
 * and GetFromAddressToUse work together: recipient rows are inserted first, then a link, a
 * subject, a body and a From address are built for one plain-text email per inserted address.
 * Failures are mostly logged rather than rethrown, so callers get partial results, zero or -1
 * instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Data;
using System.Text.RegularExpressions;

using Obvetro.Common;
using Obvetro.DataService;

using Obvetro.Workflow.IPlugIn;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
	/// Request
    /// </summary>
    public partial class Instance : BaseObject
    {
        public partial class InstanceService : BaseService
		{
            /// <summary>
            /// Updates the Comment.
            /// <para>A comment is a way to record and communicate internal information about a request.</para>
            /// <para>Example: Request #4523 is suspected to be hardware related. Forward to the hardware support group. A comment is created for communication between the support group members.</para>
            /// </summary>
            /// <param name="comment_sid"></param>
            /// <param name="message"></param>
            /// <param name="subject"></param>
            /// <returns></returns>
            public int UpdateComment(string comment_sid, string message, string subject)
            {
                // Returns the row count from ExecuteNonQuery. A result of 0 means either that no
                // comment has this GUID or that the update threw and was logged. The result alone
                // does not tell these two cases apart.
                int nResult = 0;
                DataService ds = new DataService(_token);
                string strUpdateSQL = @"Update instance_comment set
                               modified_date = @moddate,
                               modified_by = @mod_by,
                               message = @message,
                               subject = @subject                                 
                               where instance_comment_guid = @instance_comment_guid ";
               
                try
                {
                    ds.Provider.DisposeParameters = false;
                    // comment_sid is turned into a GUID with ParseGuid before it is bound as
                    // DbType.Guid, so callers pass the string form of the comment SID.
                    ds.Provider.AddParameter("@instance_comment_guid", DbType.Guid, ParseGuid(comment_sid));
                    ds.Provider.AddParameter("@moddate", DbType.DateTime, DateTime.UtcNow);
                    // The modifier is always the user on the token. Message and subject are both
                    // overwritten, so a caller who changes only one of them must pass the current
                    // value of the other.
                    ds.Provider.AddParameter("@mod_by", DbType.Guid, _token.UserID);
                    ds.Provider.AddParameter("@message", DbType.String, message);
                    ds.Provider.AddParameter("@subject", DbType.String, subject);

                    nResult = ds.Provider.ExecuteNonQuery(strUpdateSQL);
                }
                catch (Exception e)
                {
                    // The error is logged together with the SQL text and not rethrown, so nResult
                    // stays 0.
                    LogError(e, strUpdateSQL);
                }

                return nResult;
                
                
            }
            /// <summary>
            /// Saves the comment recipients.
            /// </summary>
            /// <param name="comment"></param>
            /// <param name="recipients"></param>
            public void SaveCommentRecipients(Instance.Comment comment, List<GroupMember> recipients)
            {
                //First we get all the emails for the targeted indivduals

                List<GroupMember> individuals = new Group.GroupService(_token).GetIndividuals(recipients);
                // Recipients were expanded to individual members just above. Each member gets one
                // INSTANCE_COMMENT_RECIPIENT row. The addresses of the rows that were inserted are
                // then used for one email per address, but only when the comment asks for email.
                DataService ds = new DataService(_token);
                // All five parameters are added once before the loop, and every insert in the loop
                // uses them. Only the @email value changes for each member.
                ds.Provider.DisposeParameters = false;
                ds.Provider.AddParameter("@comment_sid", DbType.Guid, comment.SID);
                ds.Provider.AddParameter("@created_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);
                // The Private flag is stored as 0 or 1 through Convert.ToInt32 of the boolean.
                ds.Provider.AddParameter("@private", DbType.String, Convert.ToInt32(comment.Private));
                // @email is the fifth parameter added, which puts it at index 4. The loop writes
                // to it by that index, so adding or reordering parameters above would make the
                // loop write the address into the wrong parameter.
                ds.Provider.AddParameter("@email", DbType.String, string.Empty);
                string insertSQLCore = @"INSERT INTO INSTANCE_COMMENT_RECIPIENT 
                                     (IC_RECIPIENT_GUID,INSTANCE_COMMENT_GUID,RECIPIENT_GUID,RECIPIENT_EMAIL,PRIVATE,CREATED_DATE,CREATED_BY)
                                    VALUES ";

                // Collects the addresses of inserted rows as a comma-separated string. For
                // example, after members with addresses A and B it holds "A,B". It is split back
                // into separate addresses before sending.
                string strMsgBody = string.Empty;


                string insertSQL = string.Empty;
                foreach (GroupMember member in individuals)
                {
                    if (member.Contact == null)
                    {
                        // A member without a loaded contact is fetched by SID. Select(...)[0]
                        // expects the contact to exist.
                        member.Contact = _contactService.Select(member.SID)[0];
                    }
                    // The new row GUID and the member SID are written into the SQL text through
                    // FormatGuidString, which takes the provider name so the literal fits that
                    // database. The other values stay bound parameters.
                    insertSQL = "(" + FormatGuidString((System.Guid.NewGuid()).ToString(), ds.Provider.Name) + ",@comment_sid,"
                                   + FormatGuidString(member.SID, ds.Provider.Name) + ",@email,@private,@created_date,@created_by)";

                    // Index 4 is @email, after @comment_sid, @created_date, @created_by and
                    // @private.
                    ds.Provider.SetParameterValue(4, member.Contact.Email);

                    try
                    {
                        ds.Provider.ExecuteNonQuery(insertSQLCore + insertSQL);

                        // An address is added only after its insert succeeds, so a member whose
                        // row failed gets no email. The comma is added only before the second and
                        // later addresses.
                        if (strMsgBody != string.Empty)
                        {
                            strMsgBody += ",";
                        }
                        strMsgBody += member.Contact.Email;
                    }
                    catch (Exception ex)
                    {
                        LogError(ex, insertSQL);
                    }
                }

                // This instance supplies the process for the link override and for the From
                // address below.
                Instance inst = Select(comment.InstanceSID);

                //We only send email if there is at least one individual in the recipients
                if (strMsgBody != string.Empty && comment.Email)
                {
            

                    // Sending needs at least one inserted recipient and comment.Email set. The
                    // base link comes from the EmailLinkURL system setting.
                    string EmailLinkURL = _token.GetDataInstance().GetSystemSettingValue("EmailLinkURL");

                    // The process link replaces the system link only when the instance's process
                    // has HasEmailUrlOverride set and the process, reloaded with Select(...,
                    // true), has a non-empty EmailUrlOverride.
                    if (inst.Process != null && inst.Process.HasEmailUrlOverride)
                    {
                        Process.ProcessService process_serv = new Process.ProcessService(_token);
                        Process process = process_serv.Select(inst.Process.SID, true)[0];
                        if(!String.IsNullOrEmpty(process.EmailUrlOverride))
                        {
                            EmailLinkURL = process.EmailUrlOverride;
                        }
                    }

                    string MobileEmailLinkURL = _token.GetDataInstance().GetSystemSettingValue("MobileEmailLinkURL");

                    // A mobile or intranet setting given without a scheme gets the data instance's
                    // Scheme and "://" in front. A value that already starts with "http" is left
                    // as it is.
                    if (!String.IsNullOrEmpty(MobileEmailLinkURL) && !MobileEmailLinkURL.StartsWith("http"))
                    {
                        MobileEmailLinkURL = _token.GetDataInstance().Scheme + "://" + MobileEmailLinkURL;
                    }
                    string IntranetEmailLinkURL = _token.GetDataInstance().GetSystemSettingValue("IntranetEmailLinkURL");

                    if (!String.IsNullOrEmpty(IntranetEmailLinkURL) && !IntranetEmailLinkURL.StartsWith("http"))
                    {
                        IntranetEmailLinkURL = _token.GetDataInstance().Scheme + "://" + IntranetEmailLinkURL;
                    }
                    
                        // The request path is added only when a base link exists. For example,
                        // base B and instance S give "B/request/S". With no base link, the default
                        // body ends with an empty link.
                        if (!String.IsNullOrEmpty(EmailLinkURL))
                        {
                            EmailLinkURL = EmailLinkURL + "/request/" + comment.InstanceSID;
                        }
                    
                        // The mobile and intranet links get the same "/request/" suffix under the
                        // same check on EmailLinkURL.
                        if (!String.IsNullOrEmpty(EmailLinkURL))
                        {
                            MobileEmailLinkURL = MobileEmailLinkURL + "/request/" + comment.InstanceSID;
                        }
                    
                        if (!String.IsNullOrEmpty(EmailLinkURL))
                        {
                            IntranetEmailLinkURL = IntranetEmailLinkURL + "/request/" + comment.InstanceSID;
                        }

                        string emailSubject = comment.Subject;

                        // The poster is the current token user. Their contact name goes into the
                        // default body and into the {posted_by} placeholder.
                        Contact postedBy  = _contactService.Select(_token.UserID)[0];

                        // Default body: a "(Posted by Name)" line, a blank line, the message, a
                        // blank line, then the request link.
                        string emailBody = "(Posted by " + postedBy.Name + ")\r\n\r\n"
                                            + comment.Message + "\r\n\r\n" + EmailLinkURL;
                        // A subject template replaces {message}, {posted_by} and {subject} in that
                        // order. {link} is not substituted in the subject.
                        if (!string.IsNullOrEmpty(comment.EmailSubjectTemplate))
                        {
                            emailSubject = comment.EmailSubjectTemplate
                                               .Replace("{message}", comment.Message)
                                               .Replace("{posted_by}", postedBy.Name)
                                               .Replace("{subject}", comment.Subject);
                        }

                        // A body template replaces the whole default body and also fills {link}
                        // with the suffixed EmailLinkURL.
                        if (!string.IsNullOrEmpty(comment.EmailBodyTemplate))
                        {
                            emailBody = comment.EmailBodyTemplate
                                               .Replace("{message}", comment.Message)
                                               .Replace("{posted_by}", postedBy.Name)
                                               .Replace("{link}", EmailLinkURL)
                                               .Replace("{subject}", comment.Subject);
                        }
              
                    // Each address gets its own SendEmail call with the same subject and body,
                    // rather than one message sent to all of them.
                    string[] to_address = strMsgBody.Split(',');

             
                    // No recipient task is passed, so only the process From override or the data
                    // instance's SystemEmail can apply.
                    string sFrom = GetFromAddressToUse(null,inst,_token.GetDataInstance().SystemEmail);

                    foreach (string to in to_address)
                    {
                        SendEmail(EmailFormat.TEXT, to, emailSubject, emailBody,null, sFrom);
                    }
                }
            }

            // Gets the From Address to use for email notifications that are going to InstanceRecipienttasks
            // The IRT can have a BaseTask that has settings that overwrite the process settings.
            // process settings can overwirite the systems settings
            // if null  or empty use the sDefault provided
            public string GetFromAddressToUse(InstanceRecipientTask  irt, Instance instance, String sDefault)
            {
                // Precedence is the base task's EmailFromOverride, then the process's
                // EmailFromOverride, then sDefault. For example, a task with no override on a
                // process that is flagged and has From value X returns X.
                if (irt != null && irt.BaseTask != null && !String.IsNullOrEmpty(irt.BaseTask.EmailFromOverride))
                {
                    return irt.BaseTask.EmailFromOverride;
                }

                // When no instance is given, irt must not be null because its Instance is read. If
                // irt carries no instance either, sDefault is returned.
                if (instance == null)
                {
                    if (irt.Instance != null)
                    {
                        instance = irt.Instance;
                    }
                    else
                    {
                        return sDefault;
                    }
                }
                // An instance whose Process is not loaded is reloaded by SID so that the override
                // flag below can be read.
                if (instance.Process == null)
                    instance = Select(instance.SID);

                // The From override is read only when HasEmailUrlOverride is set. The same flag
                // controls the link override in SaveCommentRecipients. When it is not set,
                // sDefault is returned.
                if (instance.Process.HasEmailUrlOverride)
                {

                    // An empty EmailFromOverride on the loaded process causes a full reload with
                    // Select(..., true). The result is stored back on the passed instance, so the
                    // caller's object is changed.
                    if (String.IsNullOrEmpty(instance.Process.EmailFromOverride))
                    {
                        Process.ProcessService process_serv = new Process.ProcessService(_token);
                        instance.Process = process_serv.Select(instance.ProcessSID, true)[0];
                    }
                    if (!String.IsNullOrEmpty(instance.Process.EmailFromOverride))
                    {
                        return instance.Process.EmailFromOverride;
                    }
                    else
                    {
                        return sDefault;
                    }
                }
                else
                {
                    return sDefault;
                }

            }

            /// <summary>
            /// Returns the instance list.
            /// </summary>
            /// <param name="where_clause"></param>
            /// <returns></returns>
            public InstanceList ReportInstanceList(string where_clause)
            {
                // The join returns one row per instance and task pair. Rows are grouped into one
                // Instance per SID, and each row adds its task to that instance's task list.
                Task.TaskService taskService = new Task.TaskService(_token);
                InstanceList instanceList = new InstanceList();
                DataService ds = new DataService(_token);
                // Only contact-history rows with ITASK_RECIPIENT_GUID IS NULL are joined, which
                // gives the instance-level contact record.
                string strSQL = @"SELECT
                        *
                        FROM VW_INSTANCE JOIN VW_CONTACTS_INSTANCE_HISTORY ON (VW_INSTANCE.INSTANCE_GUID =  VW_CONTACTS_INSTANCE_HISTORY.INSTANCE_GUID AND  VW_CONTACTS_INSTANCE_HISTORY.ITASK_RECIPIENT_GUID IS NULL)
                                         JOIN VW_INSTANCE_TASK ON (VW_INSTANCE.INSTANCE_GUID = VW_INSTANCE_TASK.INSTANCE_GUID)";
                // where_clause is placed after the fixed WHERE condition, so it must start with a
                // conjunction such as "AND ...". When it is null there is no WHERE at all, and
                // deleted instances are included.
                if (where_clause != null)
                {
                    strSQL += " WHERE INSTANCE_DELETED_DATE IS NULL " + where_clause;
                }

                try
                {
                    foreach (DataRow row in ds.Provider.DataTable(strSQL).Rows)
                    {
                        Instance instance = GetInstanceDataRow(row);

                        // A linear search for an instance already built with this SID. A result of
                        // -1 marks the first row for that instance.
                        int nIndex = instanceList.FindIndex(delegate(Instance i)
                        {
                            return i.SID == instance.SID;
                        });
                        // Requester, process and client are read only from the first row of each
                        // instance. Later rows only add tasks.
                        if (nIndex == -1)
                        {
                            instance._requester = _contactService.GetContactFromRow(row);
                            instance._process = _processService.GetProcessFromTable(row);

                            // When the client differs from the requester, the client is fetched
                            // separately with SelectDetail. Otherwise the requester object is
                            // reused as the client.
                            if (instance.UserSID != instance.ClientSID)
                            {
                                instance._client = _contactService.SelectDetail(instance.ClientSID)[0];
                                
                            }
                            else
                            {
                                instance._client = instance.Requester;
                            }

                        }

                        // Every row yields a task with its base task. Recipient tasks are loaded
                        // through a separate ListWithData call for each row.
                        InstanceTask itask = _itaskService.GetInstanceTaskFromDataRow(row);
                        itask.BaseTask = taskService.GetTaskFromDataRow(row);
                        itask.RecipientTasks = _ireciptaskService.ListWithData(itask.SID);

                        // A new instance gets a fresh task list before it is added. An existing
                        // one receives the task at nIndex.
                        if (nIndex == -1)
                        {
                            instance.InstanceTasks = new InstanceTaskList();
                            instanceList.Add(instance);
                            instanceList[instanceList.Count - 1].InstanceTasks.Add(itask);
                        }
                        else
                        {
                            instanceList[nIndex].InstanceTasks.Add(itask);
                        }
                    }
                }
                catch (Exception e)
                {
                    // On failure the instances gathered so far are returned.
                    LogError(e, strSQL);
                }

                return instanceList;
            }


            /// <summary>
            /// Returns the first page of instances that the current user is the requester or the client.
            /// </summary>
            /// <param name="count"></param>
            /// <param name="search"></param>
            /// <param name="sort"></param>
            /// <returns></returns>
            public GenericListContainer UserInstanceList(int count, Dashboard search, string sort)
            {
                // Forwards page 0, count and sort with a null filter list, so only the
                // current-user filters added by the other overload apply.
                return UserInstanceList(0, count, sort, null);
            }
            /// <summary>
            /// Returns the instance list that the current user is the requester or the client.
            /// </summary>
            /// <param name="page">the result page</param>
            /// <param name="count">the maximum records</param>
            /// <param name="sort">the sort expression</param>
            /// <param name="filterList">filters</param>
            /// <returns>A collection of instances</returns>
            public GenericListContainer UserInstanceList(int page, int count, string sort, List<Filter> filterList)
            {
       
                // A null list is replaced with a new one, so the two user filters below are always
                // present.
                if (filterList == null)
                {
                    filterList = new List<Filter>(2);
                }

                // This is inserted at index 0 before the requester filter, so the final order is
                // REQUESTER_GUID, then CLIENT_GUID, then the caller's filters. The requester
                // filter opens a group, and the client filter closes it with "or", so the user
                // matches as either party. The caller's list itself is modified.
                filterList.Insert(0, new Filter()
                {
                    Field = "CLIENT_GUID",
                    GroupEnd = ")",
                    Conjunction = "or",
                    Data = new FilterData() { Type = "guid", Comparison = "eq", Value = _token.UserID}
                });
                filterList.Insert(0, new Filter()
                {
                    Field = "REQUESTER_GUID",
                    GroupStart = "(",
                    Data = new FilterData() { Type = "guid", Comparison = "eq", Value = _token.UserID }
                });

                return InstanceList(page,count,  sort, filterList);


            }
            /// <summary>
            /// Returns the instance list with updated tasklists
            /// </summary>
            /// <param name="page">the result page</param>
            /// <param name="count">the maximum records</param>
            /// <param name="sort">the sort expression</param>
            /// <param name="filterList">a collection of filters</param>
            /// <returns>A collection of Instances</returns>
            /// 
            /// 
            public DataItemsContainer InstanceList(int page, int count, string sort, List<Filter> filterList, int recTotal)
            {
                // recTotal passes through unchanged. No data-object filters are added and hidden
                // processes are kept.
                return this.InstanceList(page, count, sort, filterList, recTotal, null, null);
            }

            public DataItemsContainer InstanceList(int page, int count, string sort, List<Filter> filterList, int recTotal, String data_obj_type_sid, String data_obj_id )
            {
                // Hidden processes are not filtered out (bFilterOutHidden is false).
                return this.InstanceList(page, count, sort, filterList, recTotal, data_obj_type_sid, data_obj_id, false);
            }

            public DataItemsContainer InstanceList(int page, int count, string sort, List<Filter> filterList, int recTotal, String data_obj_type_sid, String data_obj_id, Boolean bFilterOutHidden)
            {
      

                // Returns rows as flat object arrays rather than Instance objects. count and
                // recTotal decide the paging and how the total is obtained.
                QueryGenerator query = new QueryGenerator(_token, true);
                query.UseObjectAliases = true;


                // filterList must not be null when either data-object argument is given, because
                // the filters are appended to it and the caller's list is modified.
                if (!String.IsNullOrEmpty(data_obj_type_sid))
                {
                    filterList.Add(new Filter()
                    {
                        Field = "DATA_OBJECT_TYPE_GUID",
                        Data = new FilterData() { Type = "Guid", Comparison = "eq", Value = data_obj_type_sid  }
                    });
                }
                if (!String.IsNullOrEmpty(data_obj_id))
                {
                    filterList.Add(new Filter()
                    {
                        Field = "DATA_OBJECT_ID",
                        Data = new FilterData() { Type = "Guid", Comparison = "eq", Value = data_obj_id }
                    });
                }

                // Client and Process are passed as nested arrays that carry a second name, not as
                // the plain strings used in the GenericListContainer overload.
                query.CreateSelectStatement(
                                "Instance"
                                , filterList
                                , new object[]{ 
                                       "SID"
                                      ,"Name"
                                      ,"ID"
                                      ,"LastMilestone"
                                      ,"LastMilestoneFilter"
                                      ,"LastMilestoneDate"
                                      ,"StartDate"
                                      ,"EndDate"
                                      ,"RequesterSID"
                                      ,"ProcessSID"
                                      ,"ClientSID"
                                      ,"Requester"
                                      ,new object[] {"Client","Client.Name"}
                                      ,"State"
                                      ,"ActivityDate"
                                      ,"CreatedBy"
                                      ,"CreatedDate"
                                      ,"ModifiedDate"
                                      ,"ProcessID"
                                      ,new object[] {"Process","ProcessName"}
                                      ,"PublishStatus" }
                                );

                // Raw SQL starting with AND is appended to the generated WHERE. It keeps instances
                // that are Production or whose publish status matches their process, and it drops
                // Cancelled instances.
                string strSQL = @"AND ((PROCESS.PUBLISH_STATUS = 'Inactive' AND INSTANCE.PUBLISH_STATUS = 'Production') 
			                                OR (INSTANCE.PUBLISH_STATUS = 'Production' OR INSTANCE.PUBLISH_STATUS = PROCESS.PUBLISH_STATUS))
                                            AND INSTANCE.INSTANCE_STATE != 'Cancelled' ";

                        // Filtering hidden processes requires the bit with value 1024 in
                        // PROCESS.SETTINGS to be clear. Oracle is given BITAND because it has no &
                        // operator for integers.
                        if (bFilterOutHidden )
                            if (query.Provider.Name.Equals("Oracle",StringComparison.OrdinalIgnoreCase)) {
                                strSQL += " AND (BITAND(PROCESS.SETTINGS,1024) = 0) ";
                            }
                            else
                            {
                                strSQL +=  " AND PROCESS.SETTINGS & 1024 = 0 ";
                            }
                         query.AppendRawSql(strSQL);

                                      

                // sort must be "Field Direction" separated by one space. For example, "Name Asc"
                // gives field Name and direction Asc. A non-empty sort without a space throws
                // IndexOutOfRangeException at index 1. An empty sort defaults to CreatedDate Desc.
                if (string.IsNullOrEmpty(sort))
                {
                     query.AppendSort("Instance", "CreatedDate", "Desc", false);
                }
                else
                {
                    query.AppendSort("Instance", sort.Split(' ')[0], sort.Split(' ')[1], false);
                }



                // Paging applies only when count > 0, and page is zero-based. For example, page 2
                // with count 25 gives FirstResult 50 and MaxResult 25.
                if (count > 0)
                {
                    query.Provider.DisposeParameters = false;
                    query.Provider.MaxResult = count;
                    query.Provider.FirstResult = page * count;
                }

                DataTable dj = query.ExecuteQuery(QueryReturnType.DataTable, query.Statement) as DataTable;
             
                
                int nTotalItemCnt = -1;

                // The count query runs only when paging and recTotal is 0. MaxResult and
                // FirstResult are reset to -1 first so the count is not limited to one page.
                // Otherwise recTotal is reported unchanged, so count <= 0 reports recTotal and not
                // the number of rows.
                if (count > 0 && recTotal == 0)
                {
                    query.Provider.MaxResult = -1;
                    query.Provider.FirstResult = -1;
                    nTotalItemCnt = query.ExecuteCountQueryFromSelect(query.Statement);
                }
                else
                {
                    nTotalItemCnt = recTotal;
                }
       
                // The DataTable is converted into flat arrays using the provider name, and the
                // container is flagged with ColumnHeaders = true.
                IEnumerable<object[]> allReqs = new Obvetro.ObjConversionService.CollectionConverter().ConvertDataTableToFlatArray(dj, query.Provider.Name);

                return new DataItemsContainer() { ColumnHeaders = true, Items = allReqs, TotalItemCnt = nTotalItemCnt };

            }


            public GenericListContainer InstanceList(int page, int count, string sort, List<Filter> filterList)
            {
               
                // Loads one page of Instance objects with their process. A second query over the
                // page's GUIDs then fills in each instance's requester and client contacts.
                InstanceList instanceList = new InstanceList();
             
 
                QueryGenerator query = new QueryGenerator(_token, true);
                query.UseColumnAliases = true;
                int nTotalItemCnt = -1;
                // A wider column list than the DataItemsContainer overload, including category,
                // timing, style and the process audit and publish columns.
                query.CreateSelectStatement("Instance", filterList, new string[]{ 
                                                                                "SID"
                                                                                 ,"Name"
                                                                                 ,"ID"
                                                                                 ,"LastMilestone"
                                                                                 ,"LastMilestoneFilter"
                                                                                 ,"LastMilestoneDate"
                                                                                 ,"StartDate"
                                                                                 ,"EndDate"
                                                                                 ,"RequesterSID"
                                                                                 ,"ProcessSID"
                                                                                 ,"ClientSID"
                                                                                 ,"Requester"
                                                                                 ,"Client"
                                                                                 ,"State"
                                                                                 ,"ActivityDate"
                                                                                 ,"CreatedBy"
                                                                                 ,"CreatedDate"
                                                                                 ,"ModifiedDate"
                                                                                 ,"ProcessID"
                                                                                 ,"CategorySID"
                                                                                 ,"Process"
                                                                                 ,"Category"
                                                                                 ,"CompleteInterval"
                                                                                 ,"CompleteTime"
                                                                                 ,"Description"
                                                                                 ,"Objective"
                                                                                 ,"PublishStatus"
                                                                                 ,"StyleTemplate"
                                                                                 ,"Version"
                                                                                 ,"Overdue"
                                                                                 ,"Process.CreatedBy"
                                                                                 ,"Process.CreatedDate"
                                                                                 ,"Process.ModifiedDate"
                                                                                 ,"Process.ModifiedBy"
                                                                                 ,"Process.DeletedDate"
                                                                                 ,"Process.DeletedBy"
                                                                                 ,"Process.PublishStatus"
                                                                                });

                string strSQL = @"AND ((PROCESS.PUBLISH_STATUS = 'Inactive' AND INSTANCE.PUBLISH_STATUS = 'Production') 
			                                OR (INSTANCE.PUBLISH_STATUS = 'Production' OR INSTANCE.PUBLISH_STATUS = PROCESS.PUBLISH_STATUS))
                                            AND INSTANCE.INSTANCE_STATE != 'Cancelled' ";

                // The same publish-status and not-cancelled condition as the other list and count
                // methods.
                query.AppendRawSql(strSQL);

                // Same sort rule as above: "Field Direction" with one space, and empty means
                // CreatedDate Desc.
                if (string.IsNullOrEmpty(sort))
                {
                    query.AppendSort("Instance", "CreatedDate", "Desc", false);
                }
                else
                {
                    query.AppendSort("Instance", sort.Split(' ')[0], sort.Split(' ')[1], false);
                }



                query.Provider.DisposeParameters = false;
               

                 List<string> instance_guids = new List<string>();

                string instance_guid_string = string.Empty;
                try
                {
                    // These are set even when count is 0, so page and count go to the provider
                    // unchanged.
                    query.Provider.MaxResult = count;
                    query.Provider.FirstResult = page * count;
                    DataTable dj = query.ExecuteQuery(QueryReturnType.DataTable, query.Statement) as DataTable;

                    // The total is counted only when count > 0, with paging reset to -1 first.
                    // Otherwise TotalItemCnt stays -1.
                    if (count > 0)
                    {
                        query.Provider.MaxResult = -1;
                        query.Provider.FirstResult = -1;
                        nTotalItemCnt = query.ExecuteCountQueryFromSelect(query.Statement);

                    }

                    foreach (DataRow _row in dj.Rows)
                    {
                        Instance instance = GetInstanceDataRow(_row);
     
                        instance._process = _processService.GetProcessFromTable(_row);                       
                        // SIDs are collected in page order for the contact lookup below.
                        instance_guids.Add(instance.SID);
                        
                        instanceList.Add(instance);                     
                    }

                    // Builds a quoted, comma-separated list. For example, S1, S2, S3 give
                    // "'S1','S2','S3'". The comma is left out after any element equal to the last
                    // SID.
                    instance_guids.ForEach(delegate(string s)
                    {
                        instance_guid_string = instance_guid_string + "'" + s + "'";
                        if (s != instance_guids[instance_guids.Count - 1])
                        {
                            instance_guid_string += ",";
                        }
                    });
                


                    // Paging is set to 0 before the contact query instead of keeping the page
                    // window.
                    query.Provider.MaxResult = 0;
                    query.Provider.FirstResult = 0;
                    if (instance_guid_string != null)
                    {
                        // The GUID list passes through FormatGuidString with the provider name and
                        // is embedded in the SQL text. Only instance-level history rows (no
                        // ITASK_RECIPIENT_GUID) are read.
                        string strSQLCont = "SELECT * FROM VW_CONTACTS_INSTANCE_HISTORY WHERE INSTANCE_GUID IN (" + FormatGuidString(instance_guid_string, query.Provider.Name) + ") AND ITASK_RECIPIENT_GUID IS NULL";
                        Contact.ContactService context = new Contact.ContactService(_token);

                        try
                        {
                            foreach (DataRow row in query.Provider.DataTable(strSQLCont).Rows)
                            {

                                Contact contact = context.GetContactFromRow(row);
                                string instance_sid = ParseGuid(row["INSTANCE_GUID"]);
                                // Each contact row is applied to the instances with that SID. It
                                // sets Requester when its SID equals UserSID and Client when it
                                // equals ClientSID. The same contact can fill both, and both are
                                // cast to ContactProfile.
                                instanceList.FindAll(delegate(Instance instance)
                                                 {
                                                     if (instance.SID == instance_sid)
                                                     {
                                                         return true;
                                                     }
                                                     else
                                                     {
                                                         return false;
                                                     }
                                                 }).ForEach(delegate(Instance instance)
                                               {
                                                   if (contact.SID == instance.UserSID)
                                                   {
                                                       instance.Requester = (ContactProfile)contact;
                                                   }
                                                   if (contact.SID == instance.ClientSID)
                                                   {
                                                       instance.Client = (ContactProfile)contact;
                                                   }
                                               });
                            }
                        }
                        catch (Exception e)
                        {
                            // The contact query's failure is logged with its SQL. The instances
                            // keep whatever contacts were set before the failure.
                            LogError(e, strSQLCont);
                        }

                    }
                }
                catch (Exception e)
                {
                    // Any other failure is logged without SQL, and the list built so far is
                    // returned.
                    LogError(e);
                }

                return new GenericListContainer() { Items = instanceList, TotalItemCnt = nTotalItemCnt };
            }

            /// <summary>
            /// Returns the count of instances the user is the requester or the client
            /// </summary>
            /// <param name="filters"></param>
            /// <returns></returns>
            public int UserInstanceFilterCountList(List<Filter> filters)
            {
                // Same requester-or-client filters as UserInstanceList, so this count matches that
                // list for the same extra filters.
                if (filters == null)
                {
                    filters = new List<Filter>(2);
                }

                filters.Insert(0, new Filter()
                {
                    Field = "CLIENT_GUID",
                    GroupEnd = ")",
                    Conjunction = "or",
                    Data = new FilterData() { Type = "guid", Comparison = "eq", Value = _token.UserID }
                });

                filters.Insert(0, new Filter()
                {
                    Field = "REQUESTER_GUID",
                    GroupStart = "(",
                    Data = new FilterData() { Type = "guid", Comparison = "eq", Value = _token.UserID }
                });

                // The caller's list now holds the two user filters at its start.
                return InstanceFilterCountList(filters);

            }

            
            public int InstanceFilterCountList(List<Filter> filters)
            {
                DataService ds = new DataService(_token);
                int nCount = 0;

                // Builds COUNT(*) over Instance from the filters mapped by MapFilters. The raw
                // condition below is the same one the list methods use, so the count agrees with
                // them.
                QueryGenerator query = new QueryGenerator(_token, true);
                query.UseColumnAliases = true;

                query.CreateCountStatement("Instance", "*", MapFilters(filters, "Instance"), true, false);

                string strSQL = @"AND ((PROCESS.PUBLISH_STATUS = 'Inactive' AND INSTANCE.PUBLISH_STATUS = 'Production') 
			                                OR (INSTANCE.PUBLISH_STATUS = 'Production' OR INSTANCE.PUBLISH_STATUS = PROCESS.PUBLISH_STATUS))
                                            AND INSTANCE.INSTANCE_STATE != 'Cancelled' ";

                query.AppendRawSql(strSQL);

                try
                {
                    // Any failure, including a result that is not an integer, is logged and 0 is
                    // returned.
                    nCount = int.Parse(query.Provider.GetSingleItem(query.Statement));

                }
                catch (Exception e)
                {
                    LogError(e);
                }

                return nCount;
            }
            /// <summary>
            /// Returns the count of the instance list.
            /// </summary>
            /// <returns></returns>
            public int UserCount()
            {
                DataService ds = new DataService(_token);
                int nCount = 0;

                // The single @contact_guid parameter is used for both the requester and the client
                // comparison.
                ds.Provider.AddParameter("@contact_guid", DbType.Guid, _token.UserID);

                // Active requests are decided by the join to VW_ACTIVE_INSTANCE_GUIDS, not by the
                // publish-status condition the filtered counts use.
                string strSQL = @"SELECT count(*)                            
                        FROM INSTANCE JOIN
                            VW_ACTIVE_INSTANCE_GUIDS ON (INSTANCE.INSTANCE_GUID = VW_ACTIVE_INSTANCE_GUIDS.INSTANCE_GUID)
                        WHERE (REQUESTER_GUID = @contact_guid OR CLIENT_GUID = @contact_guid)";

                try
                {
                    // Returns 0 when the query fails.
                    nCount = int.Parse(ds.Provider.GetSingleItem(strSQL));

                }
                catch (Exception e)
                {
                    LogError(e, strSQL);
                }

                return nCount;
            }

            /// <summary>
            /// <para>Returns a collection of instances based on the parameters in the searchparams dictionary.</para>
            /// <para>Key: Name of Control_Operator. Example: Instance.Name_like</para>
            /// <para>Or in the case of a null value. Key: Control_Operator. Example: Instance.EndDate_IS_NULL</para>
            /// <para>Value: Control value. Example: "Salary".</para>
            /// </summary>
            /// <param name="searchparams">Dictionary of params</param>
            /// <param name="sort"></param>
            /// <returns></returns>
            private static readonly HashSet<string> SearchComparisonOperators = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "=", "<>", "!=", "<", ">", "<=", ">=", "LIKE", "NOT LIKE", "IS", "IS NOT"
            };

            /// <summary>
            /// Builds a parameterized WHERE from the dictionary keys, loads all matching active
            /// requests in one query, then sorts them in memory. Keys have the form
            /// "Type.Property_OPERATOR". The operator must be in SearchComparisonOperators,
            /// compared case-insensitively after trimming.
            /// </summary>
            public InstanceList Search(Dictionary<string, object> searchparams, string sort)
            {

                InstanceList instanceList = new InstanceList();
                string strWhereClause = string.Empty;
                DataService ds = new DataService(_token);
                // The counter goes up for every key, including skipped ones, so parameter names
                // can skip numbers, such as @param1 followed by @param3.
                short nCounter = 0;
                foreach (string controlDotProp in searchparams.Keys)
                {
                    nCounter++;
                    string strParamName = "@param" + nCounter.ToString();
                    // The text before the first '_' is "Type.Property", and the text after it is
                    // the operator. For example, "Instance.Name_LIKE" gives controlProp
                    // ["Instance","Name"] and operator "LIKE". A key without '_' throws at
                    // opSplit[1].
                    string[] opSplit = controlDotProp.Split('_');
                    string[] controlProp = opSplit[0].Split('.');
                    // A key with a null value is skipped unless its operator starts with "IS"
                    // (case-sensitive). For example, "Instance.EndDate_IS" with null becomes
                    // "column IS NULL".
                    if (searchparams[controlDotProp] != null || opSplit[1].StartsWith("IS"))
                    {
                        // An operator outside the allowed set throws ArgumentException before any
                        // SQL is built.
                        if (!SearchComparisonOperators.Contains(opSplit[1].Trim()))
                        {
                            throw new ArgumentException("Unsupported comparison operator: " + opSplit[1], "searchparams");
                        }
                        // The column name and data type come from the type named in the key.
                        // Requester properties are read from the REQUESTER alias, and everything
                        // else from VW_ACTIVE_INSTANCE.
                        Type controlType = GetTypeFromTypeStringName(controlProp[0]);
                        string strSQLAttrib = GetSQLAttributeFromProperty(controlType, controlProp[1]);
                        string strProperty = GetSQLDataTypeFromProperty(controlType, controlProp[1]);
                        if (controlProp[0] == "Requester")
                        {
                            strSQLAttrib = "REQUESTER." + strSQLAttrib;
                        }
                        else
                        {
                            strSQLAttrib = "VW_ACTIVE_INSTANCE." + strSQLAttrib;
                        }

                        object value = null;
                        if (searchparams[controlDotProp] == null)
                        {
                            value = "NULL";
                        }
                        else if (strProperty == "DateTime")
                        {
                            // Dates are converted to UTC. With exactly "<", the bound moves one
                            // day later, so a midnight bound on day D matches every row on day D.
                            // "<=" is not shifted.
                            DateTime date = ((DateTime)searchparams[controlDotProp]).ToUniversalTime();
                            if (opSplit[1] == "<")
                            {
                                date = date.AddDays(1);
                            }
                            value = date;
                        }
                        else if (strProperty ==  "String")
                        {
                            // Strings are trimmed, and both sides are lowercased (LOWER on the
                            // column here, on the parameter below), so matching ignores case. Only
                            // the upper-case operator "LIKE" wraps the value in %, turning
                            // "Salary" into "%Salary%". A lower-case "like" passes the check but
                            // is not wrapped.
                            value = ((string)searchparams[controlDotProp]).Trim();
                            strSQLAttrib = "LOWER(" + strSQLAttrib + ")";
                            if (opSplit[1] == "LIKE")
                            {
                                value = "%" + value + "%";
                            }


                        }
                        else
                        {
                            value = searchparams[controlDotProp];
                        }

                        // Conditions are joined with AND in key order.
                        if (strWhereClause != string.Empty)
                        {
                            strWhereClause += " AND ";
                        }

                        // A null value produces a literal NULL comparison with no parameter.
                        // continue skips AddParameter for that key.
                        if (searchparams[controlDotProp] == null)
                        {
                            strWhereClause += strSQLAttrib + " " + opSplit[1] + " NULL";
                            continue;
                        }

                        DbType _type;

                        // DateTime and Numeric bind the parameter directly, with Numeric bound as
                        // Int32. Every other type is compared as LOWER(parameter) and bound as
                        // String.
                        switch (strProperty)
                        {
                            case ("DateTime"):
                                _type = DbType.DateTime;
                                strWhereClause += strSQLAttrib + " " + opSplit[1] +  strParamName;
                                break;
                            case ("Numeric"):
                                _type = DbType.Int32;
                                strWhereClause += strSQLAttrib + " " + opSplit[1] +  strParamName;
                                break;
                            default:
                                _type = DbType.String;
                                strWhereClause += strSQLAttrib + " " + opSplit[1] + " LOWER(" + strParamName + ")";
                                break;

                        }

                        ds.Provider.AddParameter(strParamName, _type, value);
                    }
                }



                // Base query: active requests joined to the requester's contact-history row, not
                // deleted, and with a publish status equal to the process's status or Production.
                // The built conditions are ANDed after this.
                string strSQL = 
                        @"SELECT VW_ACTIVE_INSTANCE.*                            
                        FROM VW_ACTIVE_INSTANCE JOIN
                             VW_CONTACTS_INSTANCE_HISTORY REQUESTER ON
                            (VW_ACTIVE_INSTANCE.INSTANCE_GUID = REQUESTER.INSTANCE_GUID AND
                             VW_ACTIVE_INSTANCE.REQUESTER_GUID = CONTACT_GUID AND
                             ITASK_RECIPIENT_GUID IS NULL)
                        WHERE INSTANCE_DELETED_DATE IS NULL
                        AND (PUBLISH_STATUS = PROCESS_PUBLISH_STATUS
                        OR PUBLISH_STATUS = 'Production')";


                if (strWhereClause != string.Empty)
                {
                    strSQL += " AND " + strWhereClause;
                }

                try
                {
                    // Failures are logged, and whatever rows were read are still sorted and
                    // returned.
                    foreach (DataRow row in ds.Provider.DataTable(strSQL).Rows)
                    {
                        Instance instance = GetInstanceDataRow(row);
                        instance._process = _processService.GetProcessFromTable(row);
                        instanceList.Add(instance);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, strSQL);
                }

                // Only an empty sort is replaced with "CreatedDate DESC". Sorting happens in
                // memory by DynamicComparer over Instance properties, not in SQL.
                if (sort == string.Empty)
                {
                    sort = "CreatedDate DESC";
                }

                DynamicComparer<Instance> comparer = new DynamicComparer<Instance>(sort);
                instanceList.Sort(comparer.Compare);



                return instanceList;
            }

            /// <summary>
            /// <para>Logically deletes a request.  Marks past the given request's instance creation date(instance_guid). Marks all comments, instance task base, instance tasks, instance recipient dates, and instance recipient task.</para>
            /// </summary>
            /// <param name="instance_sid">instance the given Instance</param>
            /// <returns>number of records affected</returns>
            public Object Delete(string instance_sid)
            {
                // Deletes logically: each statement stamps DELETED_BY and DELETED_DATE on the rows
                // that belong to the instance, and no rows are removed.
                DataService ds = new DataService(_token);

                List<string> lstDelete = new List<string>();
                // Child rows are reached by joining INSTANCE_RECIPIENT_TASK to INSTANCE_TASK on
                // the instance GUID. Tasks are only stamped and not removed, so the later
                // subqueries still find them.
                lstDelete.Add(@"UPDATE INSTANCE_DATA 
                                SET DELETED_BY = @deleted_by,
                                    DELETED_DATE = @deleted_date
                                WHERE 
                                ITASK_RECIPIENT_GUID 
                                IN
                                (SELECT ITASK_RECIPIENT_GUID FROM INSTANCE_RECIPIENT_TASK JOIN INSTANCE_TASK ON 
                                    INSTANCE_RECIPIENT_TASK.ITASK_GUID = INSTANCE_TASK.ITASK_GUID
                                     WHERE INSTANCE_GUID = @instance_sid)");

                lstDelete.Add(@"UPDATE INSTANCE_RECIPIENT_TASK 
                                SET DELETED_BY = @deleted_by,
                                        DELETED_DATE = @deleted_date
                                WHERE 
                                ITASK_RECIPIENT_GUID 
                                IN
                                (SELECT ITASK_RECIPIENT_GUID FROM INSTANCE_RECIPIENT_TASK JOIN INSTANCE_TASK ON 
                                    INSTANCE_RECIPIENT_TASK.ITASK_GUID = INSTANCE_TASK.ITASK_GUID
                                     WHERE INSTANCE_TASK.INSTANCE_GUID = @instance_sid
                                 )");

                lstDelete.Add(@"UPDATE INSTANCE_RECIP_DATES 
                                 SET DELETED_BY = @deleted_by, 
                                 DELETED_DATE = @deleted_date
                                WHERE 
                                ITASK_RECIPIENT_GUID 
                                IN
                                (SELECT ITASK_RECIPIENT_GUID FROM INSTANCE_RECIPIENT_TASK JOIN INSTANCE_TASK ON 
                                    INSTANCE_RECIPIENT_TASK.ITASK_GUID = INSTANCE_TASK.ITASK_GUID
                                     WHERE INSTANCE_TASK.INSTANCE_GUID = @instance_sid
                                 )");

                lstDelete.Add(@"UPDATE INSTANCE_TASK_BASE
                                SET DELETED_BY = @deleted_by, 
                                    DELETED_DATE = @deleted_date
                                WHERE ITASK_GUID
                                IN 
                                ( SELECT ITASK_GUID FROM 
                                     INSTANCE_TASK
                                   WHERE INSTANCE_TASK.INSTANCE_GUID = @instance_sid)");

                lstDelete.Add(@"UPDATE INSTANCE_TASK 
                                    SET DELETED_BY = @deleted_by, 
                                    DELETED_DATE = @deleted_date
                                    WHERE ITASK_GUID
                                    IN 
                                    ( SELECT ITASK_GUID FROM 
                                         INSTANCE_TASK
                                        WHERE INSTANCE_TASK.INSTANCE_GUID = @instance_sid)");

                lstDelete.Add(@"UPDATE INSTANCE_CONTACT
                                    SET DELETED_BY = @deleted_by, 
                                    DELETED_DATE = @deleted_date
                                    WHERE INSTANCE_GUID = @instance_sid");

                lstDelete.Add(@"UPDATE INSTANCE_PROCESS
                                SET DELETED_BY = @deleted_by, 
                                    DELETED_DATE = @deleted_date
                                WHERE INSTANCE_GUID = @instance_sid");

                lstDelete.Add(@"UPDATE INSTANCE_COMMENT
                                SET DELETED_BY = @deleted_by, 
                                    DELETED_DATE = @deleted_date
                                WHERE INSTANCE_GUID = @instance_sid");

                lstDelete.Add(@"UPDATE INSTANCE
                                SET DELETED_BY = @deleted_by, DELETED_DATE = @deleted_date
                                WHERE INSTANCE_GUID = @instance_sid");



                //Mark the request as inactive for the recent user activity
                lstDelete.Add(@"UPDATE OBJECT_HISTORY
                    SET ACTIVE = 0
                    WHERE OBJECT_SID = @instance_sid AND
                    OBJECT_TYPE = 'Obvetro.Workflow.AppService.Instance'");

                // Parameter positions matter: @instance_sid is at index 0, @deleted_date at 1 and
                // @deleted_by at 2. The loop below removes parameters by position.
                ds.Provider.AddParameter("@instance_sid", DbType.Guid, instance_sid);
                ds.Provider.AddParameter("@deleted_date", DbType.DateTime, DateTime.UtcNow);
                ds.Provider.AddParameter("@deleted_by", DbType.Guid, _token.UserID);
                int nResult = 0;
                ds.Provider.DisposeParameters = false;
                // Statements run in list order. A failing one is logged and the rest still run, so
                // an instance can end up only partly stamped.
                for (int i = 0; i < lstDelete.Count; i++)
                {
                    // Before the last statement, RemoveAt(1) runs twice. It removes @deleted_date,
                    // then @deleted_by, which has moved to index 1. That leaves only @instance_sid
                    // for the OBJECT_HISTORY update.
                    if (i == lstDelete.Count - 1)
                    {
                        ds.Provider.Parameters.RemoveAt(1);
                        ds.Provider.Parameters.RemoveAt(1);
                    }

                    try
                    {
                        // nResult is overwritten on each success, so the result is the row count
                        // of the most recent statement that succeeded.
                        nResult = ds.Provider.ExecuteNonQuery(lstDelete[i]);
                    }
                    catch (Exception e)
                    {
                        LogError(e, lstDelete[i]);
                    }
                }

                // After the updates, the recent user activity record for the instance is removed
                // through ObjectHistoryService.
                new ObjectHistoryService(_token).DeleteRecentUserActivityRecord(instance_sid);


                // The count is returned boxed as Object.
                return nResult;

            }

        }

    }
}
