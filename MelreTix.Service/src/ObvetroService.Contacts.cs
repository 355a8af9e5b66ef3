/*
 * Serves contact operations and database-connection settings for the partial ObvetroService,
 * building a fresh Obvetro AppService service from the shared _userToken in each call and keeping
 * no other state between calls. Lookups convert AppService contacts into the contract Contact
 * type, and the current-user call adds client settings and a display date format to it. Searches
 * come in several forms: a plain name search, paged quick searches (optionally limited to the
 * group named by a form question's SearchGroup attribute) and a filtered detail search. Writes
 * update a contact, move one user's assignments to another, and save database connections after
 * type-level and object-level permission checks.
 */
using Obvetro.Workflow.AppService;
using Obvetro.Workflow.AppService.Files;
using Obvetro.Workflow.AppService.FormBuilder;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Contact = MelreTix.Service.Contracts.Contact;
using ContactService = Obvetro.Workflow.AppService.Contact.ContactService;
using DatabaseConnection = MelreTix.Service.Contracts.DatabaseConnection;
using FilterService = MelreTix.Service.Contracts.FilterService;
using GroupService = Obvetro.Workflow.AppService.Group.GroupService;
using QuestionService = Obvetro.Workflow.AppService.FormBuilder.Question.QuestionService;
using RoleService = Obvetro.Workflow.AppService.Role.RoleService;
using Group = Obvetro.Workflow.AppService.Group;

namespace MelreTix.Service
{
    public partial class ObvetroService
    {
        public Contact GetContactByUserId(string user_id)
        {
            // Looks the contact up by user name; at least one match is required, since an empty
            // list makes the [0] indexer throw.
            ContactService contactService = new Obvetro.Workflow.AppService.Contact.ContactService(_userToken);
            List<Obvetro.Workflow.AppService.Contact> contacts = contactService.List(user_id, true, ContactSelectType.ByUsername);

            return Contact.Converter.Import((ContactProfile)contacts[0]);
        }

        public Contact GetCurrentContact()
        {
            ContactService contactService = new Obvetro.Workflow.AppService.Contact.ContactService(_userToken);
            // Loads the token's own user; the first row is taken as the profile.
            List<Obvetro.Workflow.AppService.Contact> contacts = contactService.SelectDetail(_userToken.UserID);

            Contact c = Contact.Converter.Import((ContactProfile)contacts[0]);

            // Special case, jam in some client specific extra properties
            object logoUrl = _userToken.GetDataInstance().LogoUrl;

            // Picks a display format in order: the data instance's GlobalDateFormat, then the
            // token's Locale, then the "iapi_culture" message property.
            var dateformat = "";
            try
            {
                if (!string.IsNullOrEmpty(_userToken.GetDataInstance().GlobalDateFormat))
                {
                    dateformat = _userToken.GetDataInstance().GlobalDateFormat;
                    // The check ignores case, so a format holding either "h" or "H" is taken to
                    // include a time already. Otherwise the current thread culture's short time
                    // pattern is appended, e.g. "dd/MM/yyyy" becomes "dd/MM/yyyy h:mm tt" under
                    // en-US.
                    if (!dateformat.ToUpper().Contains("H"))
                    {
                        dateformat = dateformat + " " + new CultureInfo(Thread.CurrentThread.CurrentCulture.Name).DateTimeFormat.ShortTimePattern;
                    }

                }
                else
                    if (!string.IsNullOrEmpty(_userToken.Locale))
                    {
                        var ci = new CultureInfo(_userToken.Locale);
                        dateformat = ci.DateTimeFormat.ShortDatePattern + " " + ci.DateTimeFormat.ShortTimePattern;
                    }
                    else
                    {
                        // Reads the culture sent with the incoming service message, from the
                        // OperationContext of the current call.
                        string strculture = OperationContext.Current.IncomingMessageProperties["iapi_culture"] as string;
                        if (!string.IsNullOrEmpty(strculture))
                        {
                            // Keeps at most the first five characters, e.g. "en-US,en;q=0.9"
                            // becomes "en-US", so a longer header-style value can still name a
                            // culture.
                            strculture = strculture.Substring(0, Math.Min(5, strculture.Length));
                            var ci = new CultureInfo(strculture);
                            dateformat = ci.DateTimeFormat.ShortDatePattern + " " + ci.DateTimeFormat.ShortTimePattern;
                        }
                    }

            }
            catch
            {
                // Any failure in the chain, such as an unknown culture name making CultureInfo
                // throw, leaves the format empty rather than failing the whole call.
                dateformat = "";
            }


            // Client settings are passed as name/value pairs, each inner array being { key, value
            // }, read from the token's data instance.
            c.Properties = new object[][]
                           {
                               new object[] {"LogoURL", logoUrl},
                               new object[] {"DateFormat", dateformat},
                               new object[] {"AllowClient", _userToken.GetDataInstance().AllowClient},
                               new object[] {"CustomerID", _userToken.GetDataInstance().ID},
                               new object[] {"AllowManageTaskReports", _userToken.GetDataInstance().AllowManageTaskReports},
                               new object[] {"Theme", _userToken.GetDataInstance().Theme}
                           };

            return c;
        }

        /// <summary>
        /// Rewrites a .NET date format into single-letter codes token by token, leaving separators
        /// and unknown tokens untouched; null or empty input gives an empty string.
        /// </summary>
        public static string ConvertNetToExtJS(string format)
        {
            if (string.IsNullOrEmpty(format))
                return "";

            StringBuilder sb = new StringBuilder(128);
            string oldMatch = "";

            // A lone standard specifier (d, D, t, T, surrounding spaces ignored) is first replaced
            // by the current culture's pattern. For example, "d" under en-US becomes "M/d/yyyy"
            // and then "m/d/Y".
            switch (format.Trim())
            {
                case "d":
                    format = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
                    break;
                case "D":
                    format = CultureInfo.CurrentCulture.DateTimeFormat.LongDatePattern;
                    break;
                case "t":
                    format = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
                    break;
                case "T":
                    format = CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern;
                    break;
            }

            // The regex is case-insensitive, so each run of a pattern letter (or any single other
            // character) is one match, and the case-sensitive switch below then decides its
            // mapping. Traced example: "dd/MM/yyyy HH:mm" yields dd→d, /, MM→m, /, yyyy→Y, space,
            // HH→H, :, mm→i, giving "d/m/Y H:i".
            foreach (Match match in Regex.Matches(format,
        @"(\\)?(dd?d?d?|MM?M?M?|yy?y?y?|hh?|HH?|mm?|ss?|tt?|S)|.", RegexOptions.IgnoreCase))
            {
                oldMatch = match.Value;
                switch (oldMatch)
                {
                    case "dd":
                        sb.Append("d");
                        break;
                    case "ddd":
                        sb.Append("D");
                        break;
                    case "d":
                        sb.Append("d");
                        break;
                    case "dddd":
                        sb.Append("l");
                        break;
                    case "MMMM":
                        sb.Append("F");
                        break;
                    case "MM":
                        sb.Append("m");
                        break;
                    case "MMM":
                        sb.Append("M");
                        break;
                    case "M":
                        sb.Append("m");
                        break;
                    case "yyyy":
                        sb.Append("Y");
                        break;
                    case "yy":
                        sb.Append("y");
                        break;
                    case "tt":
                        sb.Append("A");
                        break;
                    case "h":
                        sb.Append("g");
                        break;
                    case "H":
                        sb.Append("G");
                        break;
                    case "hh":
                        sb.Append("h");
                        break;
                    case "HH":
                        sb.Append("H");
                        break;
                    case "mm":
                        sb.Append("i");
                        break;
                    case "ss":
                        sb.Append("s");
                        break;
                    // Unlisted tokens such as "yyy", "s", "t" or an escaped "\d" are copied
                    // unchanged.
                    default:
                        sb.Append(oldMatch);
                        break;
                }
            }
            return sb.ToString();
        }

        public Contact.List ContactSearch(string search)
        {
            Obvetro.Workflow.AppService.Contact.ContactService contactService = new Obvetro.Workflow.AppService.Contact.ContactService(_userToken);
            // Wraps the term in % on both sides so it may match anywhere in a name; an empty term
            // gives "%%".
            var contacts = from c in contactService.List("%" + search + "%", true, ContactSelectType.NameSearch, (string)null) select Contact.Converter.Import((Obvetro.Workflow.AppService.ContactProfile)c);
            List<Contact> contactsList = contacts.ToList();
            // No paging here, so the total count is just the number of rows returned.
            return new Contact.List { Items = contactsList, TotalItemCnt = contactsList.Count };
        }

        // Data Grid style Quick Search
        public DataItemsContainer QuickContactNameSearchFromQuestion(string question_sid, string start, string count, string sort, string dir, string filter, string total)
        {
            // Without a question, or when it has no SearchGroup attribute, this falls back to the
            // unrestricted quick name search.
            if (string.IsNullOrEmpty(question_sid))
                return QuickContactNameSearch(start, count, sort, dir, filter, total);

            QuestionService qs = new QuestionService(_userToken);
            // The question is expected to exist, since its ConfigAttributes are read without a
            // null check.
            Question q = qs.Select(question_sid).FirstOrDefault();

            QuestionAttributeList qal = q.ConfigAttributes;

            QuestionAttribute qa = null;

            if (qal != null)
                qa = q.ConfigAttributes.Where(ca => ca.Key == "SearchGroup").FirstOrDefault();

            if (qa == null || string.IsNullOrEmpty(qa.Value))
                return QuickContactNameSearch(start, count, sort, dir, filter, total);

            string groupSid = qa.Value;

            // Get group definition
            GroupService gs = new GroupService(_userToken);

            // Turns a row offset into a page index by integer division: start 50, count 25 gives
            // 2; start 30, count 25 gives 1. count must not be zero.
            int intperpage = Convert.ToInt32(int.Parse(start) / int.Parse(count));

            // Get members
            int totalRowCount = 0;

            // sort and dir pass VerifySQLParams before they are joined into an order clause below.
            BaseService.VerifySQLParams(sort, dir);

            if (!string.IsNullOrEmpty(dir))
                dir = dir.ToUpper();

            // Grid column names map to member columns with the upper-cased direction, e.g.
            // "Name","asc" gives "NAME ASC"; any other sort value is passed on as given, without a
            // direction.
            if (sort == "Email")
                sort = "EMAIL " + dir;

            if (sort == "Name")
                sort = "NAME " + dir;
            else if (sort == "ID")
                sort = "MEMBER_ID " + dir;

            GroupMember memberToRetrieve = new GroupMember();

            // The group must exist; First throws when Select returns nothing.
            Group kvl = gs.Select(groupSid).ToList().First();
            memberToRetrieve.SID = groupSid;
            memberToRetrieve.Name = kvl.Name;

            // Dynamic groups are retrieved as ContactType.Dynamic, and others as
            // ContactType.Group.
            if (kvl.Dynamic != YesNo.Yes)
                memberToRetrieve.ContactType = ContactType.Group;
            else
                memberToRetrieve.ContactType = ContactType.Dynamic;

            List<GroupMember> membersToRetrieve = new List<GroupMember> { memberToRetrieve };

            // ExtractGroupsOnly is given both the group member and the list, and is called only
            // for non-dynamic groups.
            if (kvl.Dynamic != YesNo.Yes)
                gs.ExtractGroupsOnly(memberToRetrieve, membersToRetrieve);

            List<GroupMember> members = new List<GroupMember>();
            // The filter is wrapped in "%%" on each side before being passed as the member name
            // pattern.
            members = gs.MemberListByPage(membersToRetrieve, intperpage, int.Parse(count), sort, "%%" + filter + "%%", out totalRowCount);

            // One extra slot holds the column-header row, so member i goes in row i + 1.
            object[][] outobj = new object[members.Count + 1][];

            outobj[0] = new object[] { "r", "SID", "ID", "Email", "Name", "Title" };

            ContactService cs = new ContactService(_userToken);

            for (int i = 0; i < members.Count; i++)
            {
                string email = "";

                if (members[i].Contact != null)
                    email = members[i].Contact.Email;

                // Each row costs one extra contact lookup for the title; members with no contact
                // profile get an empty title.
                ContactProfile c = (ContactProfile)cs.SelectDetail(members[i].SID).FirstOrDefault();

                // The first column is a running row number starting at 1 within this page.
                outobj[i + 1] = new object[] { i + 1, members[i].SID, members[i].ID, email, members[i].Name, c != null ? c.Title : "" };
            }

            return new DataItemsContainer
            {
                ColumnHeaders = true,
                Items = outobj,
                TotalItemCnt = totalRowCount > 0 ? totalRowCount : members.Count
            };
        }

        public DataItemsContainer QuickContactNameSearch(string start, string count, string sort, string dir, string filter, string total)
        {
            // sort and dir are checked before being joined into strsort below.
            BaseService.VerifySQLParams(sort, dir);

            List<Filter> filterList = new List<Filter>();
            filterList.Add(new Filter
                            {
                                Field = @"NameSearch",
                                Data = new FilterData
                                       {
                                           Type = "string",
                                           Comparison = "like",
                                           Value = filter.ToLower().Replace(" ", "%")
                                       }
                            }
                          );

            int itotal = 0;
            // A missing or non-numeric total leaves itotal at 0.
            int.TryParse(total, out itotal);

            // Same offset-to-page conversion as the group search: start 40, count 20 gives page 2.
            int intperpage = Convert.ToInt32(int.Parse(start) / int.Parse(count));

            // With no sort the results come newest-last-name-first by "LastName DESC"; otherwise
            // sort and dir are joined, so an empty dir leaves a trailing space.
            string strsort = string.IsNullOrEmpty(sort) ? "LastName DESC" : sort + " " + dir;

            Obvetro.Workflow.AppService.Contact.ContactService ContactService = new Obvetro.Workflow.AppService.Contact.ContactService(_userToken);

            DataItemsContainer diclist = ContactService.QuickNameSearch(intperpage, int.Parse(count), strsort, filterList, itotal);

            return diclist;
        }

        /// <summary>
        /// Returns rows of { key, label, value }, trying the SID as a contact first and then as a
        /// group; if it is neither, the array is empty.
        /// </summary>
        public object[][] GetContactAttributes(string contact_sid)
        {
            ContactService contactService = new ContactService(_userToken);
            ContactProfile contact = (ContactProfile)contactService.List(contact_sid, true, ContactSelectType.ById).FirstOrDefault();

            if (contact != null)
            {
                List<object[]> firstOut = new List<object[]>();
                firstOut.Add(new object[] { "Name", "Name", contact.Name });
                firstOut.Add(new object[] { "Email", "Email", contact.Email });
                firstOut.Add(new object[] { "Phone", "Phone", contact.Phone });
                firstOut.Add(new object[] { "Location", "Location", contact.Location });
                // The address is joined into a single multi-line value, with empty parts leaving
                // blank lines or extra spaces.
                firstOut.Add(new object[] { "Address", "Address", contact.AddressLine1 + "\n" + contact.AddressLine2 + "\n" + contact.City + " " + contact.State + " " + contact.Postal + " " + contact.Country });
                firstOut.Add(new object[] { "Title", "Title", contact.Title });
                firstOut.Add(new object[] { "Department", "Department", contact.Department });
                firstOut.Add(new object[] { "Division", "Division", contact.Division });
                firstOut.Add(new object[] { "CostCenter", "Cost Center", contact.CostCenter });
                firstOut.Add(new object[] { "CreatedDate", "User Since", contact.CreatedDate });

                // Drops rows whose value is null or a string that is blank after Trim. An address
                // made only of separators ("\n\n   ") trims to empty and is dropped too;
                // non-string values are dropped only when null.
                firstOut.RemoveAll(a => a[2] == null || (a[2].GetType() == typeof(string) && string.IsNullOrEmpty((a[2] as string).Trim())));

                return firstOut.ToArray();
            }

            GroupService groupService = new GroupService(_userToken);
            Group group = groupService.Select(contact_sid).FirstOrDefault();

            List<object[]> secondOut = new List<object[]>();

            if (group != null)
            {
                // Group rows are not filtered, so an empty description is still returned.
                secondOut.Add(new object[] { "Name", "Name", group.Name });
                secondOut.Add(new object[] { "Description", "Description", group.Description });
            }

            return secondOut.ToArray();
        }

        /**
         * Retrieve a list of contacts
         **/
        public Contact.List ContactDetailSearch(string start, string count, string sort, string dir, string filters)
        {
            // Turns the serialized filter string into Filter objects and hands them on with the
            // paging and sort values unchanged.
            List<Filter> filterlist = FilterService.Deserialize(filters);
            return ContactDetailFiltered(start, count, sort, dir, filterlist);
        }

        private Contact.List ContactDetailFiltered(string page, string count, string sort, string dir, List<Filter> filterList)
        {

            // sort and dir are checked before being joined into orderby below.
            BaseService.VerifySQLParams(sort, dir);


            Obvetro.Workflow.AppService.Contact.ContactService ContactService = new Obvetro.Workflow.AppService.Contact.ContactService(_userToken);
            int totalcount = 0;
            if (filterList != null)
            {
                foreach (Filter f in filterList)
                {
                    // A "range" filter holds a number of days and is rewritten in place to a
                    // "gteq" date filter. A value of "30" becomes the UTC date thirty days back in
                    // yyyy-MM-dd form, and the caller's Filter objects keep this change.
                    if (f.Data.Comparison == "range")
                    {
                        f.Data.Value = DateTime.UtcNow.AddDays(-int.Parse(f.Data.Value)).ToString("yyyy-MM-dd");
                        f.Data.Comparison = "gteq";
                    }
                }
            }
            // The count gets its own list, so the list object passed to the search is not the one
            // the count received; the Filter objects inside are the same.
            var tmpList = filterList != null ? new List<Filter>(filterList.ToArray()) : new List<Filter>();
            totalcount = ContactService.ContactFilterCountList(tmpList);
            string orderby = string.IsNullOrEmpty(sort) ? string.Empty : sort + " " + dir;
            // page is parsed and passed as given, not divided by count as in the quick searches; a
            // null filter list becomes an empty one.
            var response = new List<Contact>((from c in ContactService.ContactDetailSearch(int.Parse(page), int.Parse(count), @orderby, filterList ?? new List<Filter>()) select Contact.Converter.Import((ContactProfile)c)).ToList());

            return new Contact.List { TotalItemCnt = totalcount, Items = response };
        }

        public bool UpdateContact(Contact c)
        {
            bool returnvalue = true;
            ContactService svc = new Obvetro.Workflow.AppService.Contact.ContactService(_userToken);
            // The stored contact is needed to compare user name, deleted date and delegation start
            // with the incoming values.
            Obvetro.Workflow.AppService.Contact ct = svc.List(c.SID, true, ContactSelectType.ById, "", -1, -1, true)[0]; // with its delegation, which an update may clear
            Obvetro.Workflow.AppService.Contact cObj = Contact.Converter.Export(c);

            // The Edit check runs before any change is written, so a denied caller leaves the
            // contact untouched.
            if (!svc.CheckPermissions(ObjectType.Contact, c.SID, PermissionType.Edit))
            {
                throw new Exception("Permission to update user denied");
            }

            try
            {
                // A changed user name is applied separately, given the stored old name.
                if (cObj.UserName != ct.UserName)
                {
                    svc.UpdateUserName(cObj, ct.UserName.ToString());
                }

                if (!string.IsNullOrEmpty(c.SignatureFileSID))
                {
                    // The signature file is re-owned by this contact in the file store named by
                    // the "mongo_connection" app setting, scoped to the token's DataID.
                    Files fileService = new Files(ConfigurationManager.AppSettings["mongo_connection"], _userToken.DataID);
                    List<Owner> listOwners = new List<Owner>();
                    listOwners.Add(new Owner() { ownerType = "Contact", ownerSid = c.SID });
                    fileService.UpdateFileOwners(c.SignatureFileSID, listOwners);
                }

                // Deactivating a contact that is not yet deleted (DeletedDate still
                // DateTime.MinValue) marks it for deletion during the update.
                if (ct.DeletedDate == DateTime.MinValue && !cObj.IsActive)
                {
                    cObj.MarkAsDeleted = true;
                }

                // DateTime.MinValue means no delegation start was sent. Otherwise the date part is
                // joined with the time text, defaulting to "00:00"; a time of "14:30" on that day
                // becomes "<yyyy-MM-dd> 14:30" and is parsed back.
                if (c.DelegationStart != DateTime.MinValue)
                {
                    string delegationStartTime = "00:00";

                    if (!string.IsNullOrEmpty(c.DelegationStartTime))
                    {
                        delegationStartTime = c.DelegationStartTime;
                    }

                    string delegationStart = c.DelegationStart.ToString("yyyy-MM-dd") + " " + delegationStartTime;
                    cObj.DelegationStart = DateTime.Parse(delegationStart);
                }

                // Same rule for the delegation end: the date part plus the time text, or midnight
                // when no time is given.
                if (c.DelegationEnd != DateTime.MinValue)
                {
                    string delegationEndTime = "00:00";

                    if (!string.IsNullOrEmpty(c.DelegationEndTime))
                    {
                        delegationEndTime = c.DelegationEndTime;
                    }

                    string delegationEnd = c.DelegationEnd.ToString("yyyy-MM-dd") + " " + delegationEndTime;
                    cObj.DelegationEnd = DateTime.Parse(delegationEnd);
                }

                if (!string.IsNullOrEmpty(c.SignatureFileSID))
                {
                    svc.SaveContactSignature(c.SID, c.SignatureFileSID);
                }

                // The second Update argument is false only when neither the incoming nor the
                // stored contact has a delegation start. Clearing an existing delegation therefore
                // still passes true.
                if (c.DelegationStart == DateTime.MinValue && ct.DelegationStart == DateTime.MinValue)
                {
                    svc.Update(cObj, false);
                }
                else
                {
                    svc.Update(cObj, true);
                }
            }
            catch (Exception updateEx)
            {
                throw updateEx;
            }

            // Reaches this point only when every step succeeded, so the result is always true; any
            // failure surfaces as an exception.
            return returnvalue;
        }

        public Contact.List ListDelegationsByUser(string contact_sid)
        {
            ContactService svc = new Obvetro.Workflow.AppService.Contact.ContactService(_userToken);
            // Only SID and Name of each future delegation are copied into the returned list.
            Obvetro.Workflow.AppService.ContactList cl = svc.ListFutureDelegations(contact_sid);
            Contact.List cList = new Contact.List();
            List<Contact> lst = new List<Contact>();

            foreach (Obvetro.Workflow.AppService.Contact c in cl)
            {
                Contact c1 = new Contact();
                c1.SID = c.SID;
                c1.Name = c.Name;
                lst.Add(c1);
            }

            cList.Items = lst;
            cList.TotalItemCnt = lst.Count;

            return cList;
        }

        public bool ReplaceContact(object[][] replaceFormDetail)
        {
            Dictionary<string, object> dReplaceFormDetail = new Dictionary<string, object>();
            // Each row is { key, value }; a repeated key makes ToDictionary throw, and every key
            // read below must be present or the indexer throws.
            dReplaceFormDetail = replaceFormDetail.ToDictionary(o => o[0].ToString(), o => o[1]);

            string sOldContactSid = dReplaceFormDetail["OldContactSid"] as string;
            string sReplacementContactSid = dReplaceFormDetail["ReplacementContactSid"] as string;

            // Replacing a user with itself does nothing and reports false.
            if (sOldContactSid == sReplacementContactSid)
            {
                return false;
            }

            BaseService svc = new Obvetro.Workflow.AppService.Contact.ContactService(_userToken);

            // Both users must be editable by the caller before any replacement runs.
            if (!svc.CheckPermissions(ObjectType.Contact, sOldContactSid, PermissionType.Edit))
            {
                throw new Exception("You do not have permissions to update the user selected");
            }

            if (!svc.CheckPermissions(ObjectType.Contact, sReplacementContactSid, PermissionType.Edit))
            {
                throw new Exception("You do not have permissions to update the user selected");
            }

            // Each flag counts as set only when its value is exactly the string "Yes"; other text,
            // other case or a non-string counts as no. Set steps run in this order: recipients,
            // open tasks, groups, roles, delegates.
            if (("Yes" == dReplaceFormDetail["RecipientReplace"] as string))
            {
                ReplaceRecipients(sOldContactSid, sReplacementContactSid);
            }

            if ("Yes" == dReplaceFormDetail["OpenTaskReplace"] as string)
            {
                ReplaceOpenTaskAssignments(sOldContactSid, sReplacementContactSid);
            }

            if ("Yes" == dReplaceFormDetail["GroupReplace"] as string)
            {
                ReplaceContactInGroups(sOldContactSid, sReplacementContactSid);
            }

            if ("Yes" == dReplaceFormDetail["RoleReplace"] as string)
            {
                ReplaceContactInRoles(sOldContactSid, sReplacementContactSid);
            }

            if ("Yes" == dReplaceFormDetail["DelegationReplace"] as string)
            {
                ReplaceDelegate(sOldContactSid, sReplacementContactSid);
            }

            return true;
        }

        private bool ReplaceRecipients(string sOldUserSid, string sNewUserSid)
        {
            RecipientService rs = new RecipientService(_userToken);
            // For each task the old user is directly assigned to, the old member is removed before
            // the new one is added.
            TaskList lstTasks = rs.ListDirectlyAssignedTasks(sOldUserSid);
            List<GroupMember> lstMembersToRemove = MakeMemberListFromSingleMember(sOldUserSid);
            List<GroupMember> lstMembersToAdd = MakeMemberListFromSingleMember(sNewUserSid);

            foreach (Task t in lstTasks)
            {
                rs.RemoveMembers(lstMembersToRemove, t.SID);
                rs.AddMembers(lstMembersToAdd, t.SID);
            }

            return true;
        }

        private bool ReplaceOpenTaskAssignments(string sOldUserSid, string sNewUserSid)
        {
            Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService irts = new Obvetro.Workflow.AppService.InstanceRecipientTask.InstanceRecipientTaskService(_userToken);

            irts.ReassignAllOpenTasks(sOldUserSid, sNewUserSid);

            return true;
        }

        private bool ReplaceContactInGroups(string sOldUserSid, string sNewUserSid)
        {
            GroupService gs = new GroupService(_userToken);
            // Only groups holding the old SID as a User-type member are changed.
            GroupList lstGroups = gs.ListGroupsByMember(sOldUserSid, ContactType.User);
            List<GroupMember> lstMembersToRemove = MakeMemberListFromSingleMember(sOldUserSid);
            List<GroupMember> lstMembersToAdd = MakeMemberListFromSingleMember(sNewUserSid);

            foreach (Group g in lstGroups)
            {
                gs.RemoveMembers(lstMembersToRemove, g.SID);
                gs.AddMembers(lstMembersToAdd, g.SID);
            }

            return true;
        }

        private bool ReplaceContactInRoles(string sOldUserSid, string sNewUserSid)
        {
            RoleService rs = new RoleService(_userToken);
            // Roles are owned by another object, so each removal and addition carries the role's
            // OwnerType and OwnerSID.
            RoleList lstRoles = rs.ListDirectlyAssociatedRoles(sOldUserSid);
            List<GroupMember> lstMembersToRemove = MakeMemberListFromSingleMember(sOldUserSid);
            List<GroupMember> lstMembersToAdd = MakeMemberListFromSingleMember(sNewUserSid);

            foreach (Obvetro.Workflow.AppService.Role r in lstRoles)
            {
                rs.RemoveMembers(lstMembersToRemove, r.SID, r.OwnerType, r.OwnerSID);
                rs.AddMembers(lstMembersToAdd, r.SID, r.OwnerType, r.OwnerSID);
            }

            return true;
        }

        private bool ReplaceDelegate(string sOldUserSid, string sNewUserSid)
        {
            ContactService cs = new ContactService(_userToken);
            cs.ReplaceDelegate(sOldUserSid, sNewUserSid);

            return true;
        }

        /// <summary>
        /// Wraps one SID as a one-item User-type member list, the shape the member add and remove
        /// calls take.
        /// </summary>
        private List<GroupMember> MakeMemberListFromSingleMember(string sMemberSid)
        {
            GroupMember gm = new GroupMember();
            gm.SID = sMemberSid;
            gm.ContactType = ContactType.User;

            return new List<GroupMember> { gm };
        }

        public string SaveDatabaseConnection(DatabaseConnection d)
        {
            object id;
            // The caller's token is set on the contract object before it is exported.
            d.Token = _userToken;

            //Get database connection service
            Obvetro.Workflow.AppService.DatabaseConnectionService dcs = new Obvetro.Workflow.AppService.DatabaseConnectionService(_userToken);

            //Permission Denied
            if (!dcs.CheckPermissions(ObjectType.DatabaseConnection, PermissionType.Edit))
            {
                throw new Exception("Permission to save database connection denied");
            }

            Obvetro.Workflow.AppService.DatabaseConnection dc;

            //Perform Save
            try
            {
                dc = DatabaseConnection.Converter.Export(d);
                if (dc == null)
                {
                    throw new Exception("Object not found");
                }

                // A null SID means create, anything else means update. The matching flag must be
                // fully set in ObjectPermissions: Edit for an update, Create for an insert.
                if (d.SID != null && (dc.ObjectPermissions & (int)PermissionType.Edit) != (int)PermissionType.Edit)
                {
                    throw new Exception("You do not have permission to update database connections");
                }

                if (d.SID == null && (dc.ObjectPermissions & (int)PermissionType.Create) != (int)PermissionType.Create)
                {
                    throw new Exception("You do not have permission to create database connections");
                }

                //Create a new database connection
                if (d.SID == null)
                {
                    id = dcs.Insert(dc);
                }
                //Update database connection
                else
                {
                    id = dcs.Update(dc);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // Insert and Update each return the id, which is given back as text.
            return id.ToString();
        }

        public DatabaseConnection GetDatabaseConnection(string sid)
        {
            DatabaseConnection dc = null;

            Obvetro.Workflow.AppService.DatabaseConnectionService dcs = new Obvetro.Workflow.AppService.DatabaseConnectionService(_userToken);
            Obvetro.Workflow.AppService.DatabaseConnection dbconn = dcs.Select(sid);

            // The type-level ViewConfig permission is checked before the null check, so a denied
            // caller gets the permission error even for a missing SID.
            if (!dcs.CheckPermissions(ObjectType.DatabaseConnection, PermissionType.ViewConfig))
            {
                throw new Exception("Permission to view connection denied");
            }

            if (dbconn == null)
            {
                throw new Exception("Object not found");
            }

            // Even with type-level access, the connection's own ViewConfig bit must be set before
            // it is returned.
            if ((dbconn.ObjectPermissions & (int)PermissionType.ViewConfig) != (int)PermissionType.ViewConfig)
            {
                throw new Exception("Permission denied");
            }

            dc = DatabaseConnection.Converter.Import(dbconn);

            return dc;
        }
    }
}
