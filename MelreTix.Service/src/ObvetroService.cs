/*
 * Builds navigation trees of categories and items for several workflow object kinds, and handles
 * comments on workflow instances, plus creating and reading contacts. Every operation creates a
 * short-lived app service bound to the shared _userToken, so the current user's identity and
 * permissions shape each result. Comment operations fetch flat comment lists and return them
 * either as a reply tree (GetComments) or as a flat, date-ordered list with edit flags and
 * attachment details (CommentsList). Posting a comment first copies any uploaded temp files into
 * instance storage and records them as attachments, then inserts the comment and saves recipients.
 * Each write operation then reloads the comment tree for the instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Obvetro.Workflow.AppService;
using Obvetro.Workflow.AppService.Files;
using static Obvetro.Workflow.AppService.Process;
using static Obvetro.Workflow.AppService.Attachment;
using MelreTix.Service.Contracts;
using System.IO;
using System.Configuration;
using static Obvetro.Workflow.AppService.FormBuilder.Form;
using Obvetro.Workflow.AppService.FormBuilder;
using static Obvetro.Workflow.AppService.PowerForm;
using static Obvetro.Workflow.AppService.Report50;
using System.Web;
using static Obvetro.Workflow.AppService.Instance;
using PermissionType = Obvetro.Workflow.AppService.PermissionType;
using Process = Obvetro.Workflow.AppService.Process;
using PublishStatus = Obvetro.Workflow.AppService.PublishStatus;
using PowerForm = Obvetro.Workflow.AppService.PowerForm;
using Category = Obvetro.Workflow.AppService.Category;
using Report = Obvetro.Workflow.AppService.Report50.Report;
using GroupMember = Obvetro.Workflow.AppService.GroupMember;
using ContactType = Obvetro.Workflow.AppService.ContactType;
using ObjectType = Obvetro.Workflow.AppService.ObjectType;

namespace MelreTix.Service
{
    public partial class ObvetroService
    {
        /// <summary>
        /// Returns tree nodes for one object kind: the categories relevant to the user and, when
        /// category_sid names one category, the items directly inside it. category_sid has three
        /// modes: "all" gives the whole category tree for the type, "root" gives the
        /// branch-filtered tree from the top, and any other value gives the branch under that
        /// category plus its leaf items. An unrecognised object_type matches no case and returns an
        /// empty list, while a null object_type throws on ToLowerInvariant.
        /// </summary>
        public List<TreeNode> CategoryTreeList(string object_type, string publish_status, string permission_type, string view_mode, string sub_type, string category_sid)
        {
            // ViewConfig is the default when no permission_type is sent; the parsed value limits
            // which processes, forms and power forms are listed.
            PermissionType objPermType = PermissionType.ViewConfig;
            if (!string.IsNullOrEmpty(permission_type))
            {
                // Enum.Parse is case-sensitive here and throws on a name that is not a
                // PermissionType member.
                objPermType = (PermissionType)Enum.Parse(typeof(PermissionType), permission_type);
            }

            CategoryService categoryService = new CategoryService(_userToken);
            List<TreeNode> nodeList = new List<TreeNode>();
            TreeNodeMapper nodeMapper = new TreeNodeMapper();
            List<string> listFilterValue = new List<string>();
            List<Category> categoryList = null;
            List<TreeNode> apiCategoryList = null;
            IEnumerable<Process> processList;
            IEnumerable<Obvetro.Workflow.AppService.FormBuilder.Form> formList;
            PowerFormList powerFormList;
            IEnumerable<Obvetro.Workflow.AppService.FormBuilder.Form> allformList;
            PowerFormList allpowerFormList;
            List<Report> reportList;

            // Each case follows the same steps: list the items, collect their distinct category
            // SIDs, get the filtered category tree, map it to nodes, and, for a specific category,
            // append that category's items.
            switch (object_type.ToLowerInvariant())
            {
                case "process":
                    // The process list is narrowed in stages below: by publish status, then by
                    // view mode.
                    processList = new ProcessService(_userToken).FilteredCacheList(null, objPermType, false);
                    // "any" in any letter case skips the status filter; other values must parse
                    // exactly as a PublishStatus name or Enum.Parse throws.
                    if (!string.IsNullOrEmpty(publish_status) && publish_status.ToLower() != "any")
                    {
                        PublishStatus pubStatusVal = (PublishStatus)Enum.Parse(typeof(PublishStatus), publish_status);
                        processList = processList.Where(p => p.PublishStatus == pubStatusVal).ToList();
                    }

                    // "mobile" may appear anywhere in view_mode, while "request" must be a prefix;
                    // the mobile test runs first, so a value matching both uses the mobile filter.
                    if (!string.IsNullOrEmpty(view_mode) && view_mode.IndexOf("mobile", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        // Mobile apps should only show processes that are exposed to mobile
                        processList = processList.Where(p => p.ExposeMobile);
                    }
                    else if (!string.IsNullOrEmpty(view_mode) && view_mode.StartsWith("request", StringComparison.OrdinalIgnoreCase))
                    {
                        // Show only the processes that are displayed in the start menu
                        processList = processList.Where(p => p.DisplayInStartMenu);
                    }

                    // Distinct category SIDs of the remaining processes; the branch filter uses
                    // them to decide which categories the user sees.
                    foreach (Process process in processList)
                    {
                        if (!listFilterValue.Contains(process.CategorySID))
                        {
                            listFilterValue.Add(process.CategorySID);
                        }
                    }

                    // Only the process case passes view_mode on to TreeListBranchFiltered; the
                    // other cases below call the overload without it.
                    if (category_sid != "all")
                    {
                        categoryList = categoryService.TreeListBranchFiltered(object_type, listFilterValue, (category_sid == "root" ? null : category_sid), view_mode);
                    }
                    else
                    {
                        categoryList = categoryService.TreeList(object_type);
                    }

                    // TreeNodeMapper will apply tokens to Category objects as it iterates over categoryLIst
                    // However, Process object still need tokens. Get tokens loaded into the processList objects
                    foreach (Process p in processList)
                    {
                        // Each process gets the caller's token before mapping so the mapper can
                        // work with it, matching what the mapper does for categories.
                        p.Token = _userToken;
                    }

                    apiCategoryList = nodeMapper.MapCategoriesToTreeNodes(categoryList, object_type);
                    // Categories come first in the result, and item nodes are appended after them
                    // only when a single category is requested.
                    if (category_sid != "root" && category_sid != "all")
                    {
                        apiCategoryList.AddRange(nodeMapper.MapProcessesToTreeNodes(processList.Where(p => p.CategorySID == category_sid)));
                        nodeList = apiCategoryList;
                    }
                    else
                    {
                        nodeList = apiCategoryList;
                    }

                    break;
                case "form":
                    // Forms have no publish-status or view-mode filtering; only the permission
                    // level narrows them.
                    formList = new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(_userToken).FilteredCacheList(null, objPermType);
                    foreach (Obvetro.Workflow.AppService.FormBuilder.Form form in formList)
                    {
                        if (!listFilterValue.Contains(form.CategorySID))
                        {
                            listFilterValue.Add(form.CategorySID);
                        }
                    }

                    if (category_sid != "all")
                    {
                        categoryList = categoryService.TreeListBranchFiltered(object_type, listFilterValue, (category_sid == "root" ? null : category_sid));
                    }
                    else
                    {
                        categoryList = categoryService.TreeList(object_type);
                    }

                    // Get tokens loaded into the form objects
                    foreach (Obvetro.Workflow.AppService.FormBuilder.Form formObj in formList)
                    {
                        formObj.Token = _userToken;
                    }

                    // Token assignment above happens before mapping, as in the process case, so
                    // the form nodes are built from objects that carry the user token.
                    apiCategoryList = nodeMapper.MapCategoriesToTreeNodes(categoryList, object_type);
                    if (category_sid != "root" && category_sid != "all")
                    {
                        apiCategoryList.AddRange(nodeMapper.MapFormsToTreeNodes(formList.Where(p => p.CategorySID == category_sid)));
                        nodeList = apiCategoryList;
                    }
                    else
                    {
                        nodeList = apiCategoryList;
                    }
                    break;
                case "powerform":
                    {
                        PowerFormService pfService = new PowerFormService(_userToken);
                        // sub_type is passed straight to the power form service together with the
                        // permission level; the braces scope pfService so the next case can
                        // declare its own.
                        powerFormList = pfService.List(sub_type, objPermType);
                        foreach (PowerForm p in powerFormList)
                        {
                            if (!listFilterValue.Contains(p.CategorySID))
                            {
                                listFilterValue.Add(p.CategorySID);
                            }
                        }

                        if (category_sid != "all")
                        {
                            categoryList = categoryService.TreeListBranchFiltered(object_type, listFilterValue, (category_sid == "root" ? null : category_sid));
                        }
                        else
                        {
                            categoryList = categoryService.TreeList(object_type);
                        }

                        apiCategoryList = nodeMapper.MapCategoriesToTreeNodes(categoryList, object_type);
                        if (category_sid != "root" && category_sid != "all")
                        {
                            apiCategoryList.AddRange(nodeMapper.MapPowerFormsToTreeNodes(powerFormList.Where(p => p.CategorySID == category_sid)));
                            nodeList = apiCategoryList;
                        }
                        else
                        {
                            nodeList = apiCategoryList;
                        }
                    }

                    break;
                case "allforms":
                    {
                        PowerFormService pfService = new PowerFormService(_userToken);

                        // The power form list here is fetched with no sub type or permission
                        // arguments, while the form list below still uses objPermType.
                        allpowerFormList = pfService.List();
                        foreach (PowerForm p in allpowerFormList)
                        {
                            if (!listFilterValue.Contains(p.CategorySID))
                            {
                                listFilterValue.Add(p.CategorySID);
                            }
                        }

                        // Forms add their category SIDs to the same list as power forms, so the
                        // category tree covers categories that hold either kind.
                        allformList = new Obvetro.Workflow.AppService.FormBuilder.Form.FormService(_userToken).FilteredCacheList(null, objPermType);
                        foreach (Obvetro.Workflow.AppService.FormBuilder.Form form in allformList)
                        {
                            if (!listFilterValue.Contains(form.CategorySID))
                            {
                                listFilterValue.Add(form.CategorySID);
                            }
                        }

                        if (category_sid != "all")
                        {
                            categoryList = categoryService.TreeListBranchFiltered(object_type, listFilterValue, (category_sid == "root" ? null : category_sid));
                        }
                        else
                        {
                            categoryList = categoryService.TreeList(object_type);
                        }

                        apiCategoryList = nodeMapper.MapCategoriesToTreeNodes(categoryList, object_type);
                        if (category_sid != "root" && category_sid != "all")
                        {
                            // For a single category, power form nodes come before form nodes in
                            // the returned list.
                            apiCategoryList.AddRange(nodeMapper.MapPowerFormsToTreeNodes(allpowerFormList.Where(p => p.CategorySID == category_sid)));
                            apiCategoryList.AddRange(nodeMapper.MapFormsToTreeNodes(allformList.Where(p => p.CategorySID == category_sid)));
                            nodeList = apiCategoryList;
                        }
                        else
                        {
                            nodeList = apiCategoryList;
                        }
                    }

                    break;
                case "report":
                    Obvetro.Workflow.AppService.Report50.Service rptService = new Obvetro.Workflow.AppService.Report50.Service(_userToken);

                    // A report is kept only when every bit of the ViewConfig value is set in its
                    // ObjectPermissions mask, checked with a bitwise AND.
                    reportList = rptService.List(null, ReportFilterType.ById, null).Where(r => (r.ObjectPermissions & (short)PermissionType.ViewConfig) == (short)PermissionType.ViewConfig).ToList();
                    // Category SIDs are taken from all viewable reports before the hide filter
                    // below, and duplicates are not removed here.
                    listFilterValue = reportList.Select(r => r.CategorySID).ToList();

                    // The service-level Edit check decides whether reports marked HideInMyReports
                    // stay in the list of leaf items.
                    if (!rptService.CheckPermissions(PermissionType.Edit))
                    {
                        // If user doesn't have edit rights, remove reports that are set to "Hide In My Reports".
                        // This is because those reports could be edited instead of viewed.
                        reportList = reportList.Where(r => r.HideInMyReports == false).ToList();
                    }

                    if (category_sid != "all")
                    {
                        categoryList = categoryService.TreeListBranchFiltered(object_type, listFilterValue, (category_sid == "root" ? null : category_sid));
                    }
                    else
                    {
                        categoryList = categoryService.TreeList(object_type);
                    }

                    apiCategoryList = nodeMapper.MapCategoriesToTreeNodes(categoryList, object_type);
                    if (category_sid != "root" && category_sid != "all")
                    {
                        apiCategoryList.AddRange(nodeMapper.MapReportsToTreeNodes(reportList.Where(p => p.CategorySID == category_sid).ToList()));
                        nodeList = apiCategoryList;
                    }
                    else
                    {
                        nodeList = apiCategoryList;
                    }
                    break;
                // The category case lists no items, so listFilterValue stays empty when passed to
                // the branch filter, and no leaf nodes are ever appended.
                case "category":
                    if (category_sid != "all")
                    {
                        categoryList = categoryService.TreeListBranchFiltered(object_type, listFilterValue, (category_sid == "root" ? null : category_sid));
                    }
                    else
                    {
                        categoryList = categoryService.TreeList(object_type);
                    }

                    apiCategoryList = nodeMapper.MapCategoriesToTreeNodes(categoryList, object_type);
                    nodeList = apiCategoryList;

                    break;
            }

            // nodeList starts as an empty list, so callers get an empty list rather than null when
            // no case matched.
            return nodeList;
        }

        /// <summary>
        /// Returns all comments of an instance as a reply tree; TotalItemCnt counts every comment,
        /// replies included, not just the top-level ones.
        /// </summary>
        public Contracts.Comment.List GetComments(string instance_sid)
        {
            List<Obvetro.Workflow.AppService.Instance.Comment> comments = (new InstanceService(_userToken)).ListComments(instance_sid);
            // Newest-first order here carries into the tree, because BuildCommentTree and
            // GetChildren keep list order when picking roots and children.
            comments = comments.OrderByDescending(c => c.CommentDate).ToList();
            List<Contracts.Comment> apiComments = new List<Contracts.Comment>(comments.Select(comment => Contracts.Comment.Converter.Import(comment)));

            List<Contracts.Comment> commentTree = BuildCommentTree(apiComments);

            Contracts.Comment.List cl = new Contracts.Comment.List();
            cl.TotalItemCnt = comments.Count;
            cl.Items = commentTree;
            return cl;
        }

        /// <summary>
        /// Returns attachment SIDs and display names for one comment through the two out
        /// parameters; both stay null when the comment has no attachments.
        /// </summary>
        private void GetCommentAttachmentInfo(string comment_sid, out IEnumerable<string> attachmentGuids, out IEnumerable<string> attachmentLinks)
        {
            attachmentLinks = null;
            attachmentGuids = null;
            AttachmentList attachmentList = (new AttachmentService(_userToken)).List(comment_sid, "Comment");
            if (attachmentList.Count > 0)
            {
                // The display name falls back to the stored file path when an attachment has no
                // name; both sequences are projected from the same list, so position i in one
                // matches position i in the other.
                attachmentLinks = attachmentList.Select(a => string.IsNullOrEmpty(a.Name) ? a.FilePath : a.Name);
                attachmentGuids = attachmentList.Select(a => a.SID);
            }
        }

        /// <summary>
        /// Public entry for the flat comment list in its normal visibility mode.
        /// </summary>
        public Contracts.Comment.List CommentsList(string instance_sid)
        {
            return CommentsList(instance_sid, false);
        }

        /// <summary>
        /// Same flat list, with the admin flag set so the instance service may return comments that
        /// are otherwise filtered out.
        /// </summary>
        public Contracts.Comment.List AllCommentsList(string instance_sid)
        {
            return CommentsList(instance_sid, true);
        }

        /// <summary>
        /// Returns a flat comment list ordered by CreatedDate ascending, with CanEdit and
        /// attachment details filled in.
        /// </summary>
        private Contracts.Comment.List CommentsList(string instance_sid, bool bShowAdminsAll)
        {
            // The inner newest-first sort is replaced by the outer OrderBy on CreatedDate, so the
            // final order is oldest first.
            List<Contracts.Comment> comments =
                (from cr in
                (from c in new InstanceService(_userToken).ListComments(instance_sid, true, bShowAdminsAll) select c).OrderByDescending(c => c.CommentDate).ToList()
                 select MelreTix.Service.Contracts.Comment.Converter.Import(cr)).OrderBy(cr => cr.CreatedDate).ToList();
            comments.ForEach(comment =>
                {
                    // A comment is editable by its author for ten minutes after CommentDate
                    // (posted at 12:00, editable until 12:10 measured against UtcNow), or at any
                    // time by a user whose mask includes every Manage bit.
                    if ((comment.CommenterSID == _userToken.UserID && System.DateTime.UtcNow <= comment.CommentDate.AddMinutes(10))
                        || (comment.ObjectPermissions & (short)PermissionType.Manage) == (short)PermissionType.Manage)
                    {
                        comment.CanEdit = true;
                    }
                }
            );

            Contracts.Comment.List cl = new Contracts.Comment.List();
            
            foreach (var comment in comments)
            {
                // Attachment lookup runs only when the converted comment reports a positive
                // AttachmentCount, which saves one service call per comment without attachments.
                if (comment.AttachmentCount > 0)
                {
                    IEnumerable<string> sCommentLinks = null;
                    IEnumerable<string> attachmentsGuids;
                    // Null outputs mean the service found no attachments even though a count was
                    // reported; that comment is then left without an attachment list.
                    GetCommentAttachmentInfo(comment.SID, out attachmentsGuids, out sCommentLinks);
                    if (sCommentLinks != null)
                    {
                        // The SID and name arrays come from the same attachment list in the same
                        // order, so pairing them by index matches each name with its SID.
                        var sLinks = attachmentsGuids.ToArray();
                        var sLinksNames = sCommentLinks.ToArray();
                        List<CommentAttachment> clist = new List<CommentAttachment>();

                        for (int i = 0; i < sLinks.Length; i++)
                        {
                            clist.Add(new CommentAttachment() { AttachmentName = sLinksNames[i], AttachmentSID = sLinks[i] });
                        }
                        comment.Attachments = clist;
                    }
                }
            }

            // The count equals the number of comments returned, since this list is flat and not
            // nested.
            cl.TotalItemCnt = comments.Count;
            cl.Items = comments;
            return cl;
        }

        /// <summary>
        /// Reads the data instance's PrivateComments setting; only the value "yes", in any letter
        /// case, allows private comments.
        /// </summary>
        public bool AllowPrivateComments()
        {
            bool bAllow = false;
            // A null PrivateComments value would throw on ToLower.
            if (_userToken.GetDataInstance().PrivateComments.ToLower() == "yes")
            {
                bAllow = true;
            }
            return bAllow;
        }

        /// <summary>
        /// Simple insert without email, privacy or attachments; response_sid and thread_sid place
        /// the new comment in an existing conversation.
        /// </summary>
        public Contracts.Comment.List AddComment(string instance_sid, string subj, string message, string response_sid, string thread_sid)
        {
            InstanceService iService = new InstanceService(_userToken);
            Obvetro.Workflow.AppService.Instance.Comment comment = new Obvetro.Workflow.AppService.Instance.Comment();
            comment.Subject = subj;
            comment.Message = message;
            comment.ThreadSID = thread_sid;
            comment.ResponseSID = response_sid;

            iService.InsertComment(comment, instance_sid);
            // Returns the refreshed tree so the caller sees the new comment in place.
            return GetComments(instance_sid);
        }

        /// <summary>
        /// Removes a comment's attachments from file storage and from attachment records, then
        /// removes the comment itself.
        /// </summary>
        public Contracts.Comment.List DeleteComment(string comment_sid, string instance_sid)
        {
            InstanceService iService = new InstanceService(_userToken);
            IEnumerable<string> sCommentLinks = null;
            IEnumerable<string> guidsList;
            // Attachments are looked up by the comment's SID, so this must happen before the
            // comment is deleted.
            GetCommentAttachmentInfo(comment_sid, out guidsList, out sCommentLinks);
            // The file store connection string comes from the mongo_connection app setting and is
            // scoped by the user's DataID.
            Files mFiles = new Files(ConfigurationManager.AppSettings["mongo_connection"], _userToken.DataID);
            AttachmentService attService = new AttachmentService(_userToken);
            if (guidsList != null)
            {
                // For each attachment, the stored file is soft-deleted before its attachment
                // record is deleted.
                foreach (var g in guidsList)
                {
                    mFiles.SoftDelete(g);
                    attService.Delete(g);
                }
            }

            iService.DeleteComment(comment_sid);

            // Returns the instance's comment tree after the deletion.
            return GetComments(instance_sid);
        }

        /// <summary>
        /// commentData is a list of key/value pairs; ToDictionary throws if two pairs share a key
        /// or a key is null.
        /// </summary>
        public int UpdateComment(object[][] commentData)
        {
            Dictionary<string, object> dict = commentData.ToDictionary(c => c[0] as string, c => c[1]);
            InstanceService iService = new InstanceService(_userToken);

            // Keys are case-sensitive: "SID" and "Message" are capitalised but "subject" is not; a
            // missing key throws KeyNotFoundException.
            string commentSid = dict["SID"] as string;
            string message = dict["Message"] as string;
            string subject = dict["subject"] as string;
            return iService.UpdateComment(commentSid, message, subject);
        }
        
        /// <summary>
        /// Creates a comment from key/value pairs, optionally with attachments and email
        /// recipients, and returns the refreshed comment tree.
        /// </summary>
        public Contracts.Comment.List PostComment(object[][] commentData)
        {
            // Each inner array holds a key at index 0 and a value at index 1; duplicate keys make
            // ToDictionary throw.
            Dictionary<string, object> dict = commentData.ToDictionary(handle => handle[0] as string, handle => handle[1]);
            InstanceService iService = new InstanceService(_userToken);

            Obvetro.Workflow.AppService.Instance.Comment comment = new Obvetro.Workflow.AppService.Instance.Comment();
            comment.Subject = dict["subject"] as string;
            comment.Message = dict["message"] as string;
            // send_email, has_recipients and make_private are required and must be boxed booleans,
            // or the casts throw; the four keys below are optional and default to null.
            comment.Email = (bool)dict["send_email"];
            comment.HasRecipients = (bool)dict["has_recipients"];
            comment.Private = (bool)dict["make_private"];
            comment.ThreadSID = dict.ContainsKey("thread_sid") ? dict["thread_sid"] as string : null;
            comment.ResponseSID = dict.ContainsKey("response_sid") ? dict["response_sid"] as string : null;
            comment.EmailBodyTemplate = dict.ContainsKey("email_body_template") ? dict["email_body_template"] as string : null;
            comment.EmailSubjectTemplate = dict.ContainsKey("email_subject_template") ? dict["email_subject_template"] as string : null;

            string instanceSid = dict["instance_sid"] as string;
            comment.InstanceSID = instanceSid;

            //Replace the ampersands, quotes, <, > to allow saving the subject and body of an email with html tags in it
            comment.Subject = BaseService.EscapeTags(comment.Subject);
            // Subject and message are escaped after being read, so the escaped text is what gets
            // stored and used for attachments and recipients.
            comment.Message = BaseService.EscapeTags(comment.Message);

            // The attachment value is expected as an object array of temp-file keys; the instance
            // is loaded once and shared by every attachment save.
            if (dict.ContainsKey("attachment") && dict["attachment"] != null)
            {
                // The loaded instance supplies the ID for the storage path and the SID used as
                // file owner.
                var instance = iService.Select(instanceSid);
                foreach (string fileKey in (object[])dict["attachment"])
                {
                    SaveCommentAttachment(comment, fileKey, instance);
                }
            }
            
            // Attachments are saved before this insert, and recipients are saved only after it.
            iService.InsertComment(comment, instanceSid);

            // When has_recipients is true, email_recips must be present as an object array or the
            // cast throws.
            if (comment.HasRecipients)
            {
                List<Obvetro.Workflow.AppService.GroupMember> recips = new List<Obvetro.Workflow.AppService.GroupMember>();

                // Pass array of SIDs for individusal contacts - the string array from getter is an object that can be cast to string array
                object[] recipSids = (object[])dict["email_recips"];
                // Each recipient SID becomes a GroupMember of type User; non-string entries turn
                // into a null SID through the as cast.
                for (int recipInstance = 0; recipInstance < recipSids.Length; recipInstance++)
                {
                    Obvetro.Workflow.AppService.GroupMember g = new GroupMember();
                    g.SID = recipSids[recipInstance] as string;
                    g.ContactType = ContactType.User;
                    recips.Add(g);
                }

                // Recipients are linked to the comment after insertion.
                iService.SaveCommentRecipients(comment, recips);
            }

            // Reloads the tree using the instance SID from the request data.
            return GetComments(instanceSid);
        }

        /// <summary>
        /// Copies one uploaded temp file and its "_meta" sidecar into the instance's comment
        /// attachment storage, records an attachment owned by the comment, and sets the instance as
        /// the file's owner in the file store.
        /// </summary>
        private void SaveCommentAttachment(Obvetro.Workflow.AppService.Instance.Comment comment, string fileKey, Obvetro.Workflow.AppService.Instance instance)
        {
            InstanceService iService = new InstanceService(_userToken);
            AttachmentService aService = new AttachmentService(_userToken);
            // Destination root for comment attachments of this instance; files are stored under it
            // using the storage delimiter followed by the file key.
            string sInstanceAttachmentRootPath = iService.GetInstanceAttachmentPath(instance.ID, "comment");
            string tempFilePath = iService.TempStoragePath;

            Dictionary<string, string> metaData = new Dictionary<string, string>();

            // fileKey comes from the request, so the combined path is checked below to stay inside
            // the temp folder before any file is read.
            string sourceFilePath = Path.Combine(tempFilePath, fileKey);
            // Nothing happens for a key that escapes the temp folder or names no file; only the
            // data file's existence is checked, so a missing "_meta" file makes the StreamReader
            // throw.
            if (IsInsideFolder(tempFilePath, sourceFilePath) && File.Exists(sourceFilePath))
            {

                string line;
                // The sidecar holds one "key|value" pair per line; a later line with the same key
                // overwrites an earlier one.
                using (StreamReader r = new StreamReader(sourceFilePath + "_meta"))
                {
                    line = r.ReadLine();
                    while (line != null)
                    {
                        // A line with no '|' makes index 1 out of range and throws; text after a
                        // second '|' is dropped.
                        metaData[line.Split('|')[0]] = line.Split('|')[1];
                        line = r.ReadLine();
                    }

                    r.Close();
                    r.Dispose();
                }

                // Both the file and its sidecar are copied, keeping the same key with the "_meta"
                // suffix.
                iService.SaveFileToStorage(sourceFilePath, sInstanceAttachmentRootPath + iService.StorageDelimeter + fileKey);
                iService.SaveFileToStorage(sourceFilePath + "_meta", sInstanceAttachmentRootPath + iService.StorageDelimeter + fileKey + "_meta");

                Attachment attachmt = new Attachment();
                attachmt.AttachmentType = AttachmentType.File;
                // The sidecar must contain formatted_filename or the dictionary lookup throws
                // KeyNotFoundException.
                attachmt.Name = metaData["formatted_filename"];
                // The temp file key doubles as the attachment SID, which is the value
                // GetCommentAttachmentInfo later returns and DeleteComment passes to the file
                // store.
                attachmt.SID = fileKey;
                attachmt.OwnerType = "Comment";
                attachmt.OwnerSID = comment.SID;
                aService.Insert(attachmt);
                // Update owner of uploaded files
                Files mFiles = new Files(ConfigurationManager.AppSettings["mongo_connection"], _userToken.DataID);
                // List of owners that need the file associated to them
                List<Owner> owners = new List<Owner>
                {
                    new Owner
                    {
                        ownerType = "Instance",
                        ownerSid = instance.SID
                    }
                };
                // Records the instance as owner of the uploaded file in the file store.
                mFiles.UpdateFileOwners(fileKey, owners);
            }
        }

        /// <summary>
        /// Tells whether path resolves to a location under baseFolder, after both are made absolute
        /// with any ".." segments resolved.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // An empty or null base folder is taken as the current directory.
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The trailing separator stops a sibling with a shared prefix from matching: base
            // "/tmp/up" becomes "/tmp/up/", so "/tmp/upload/x" does not start with it.
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullBase += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            // The comparison ignores case, so paths differing only in letter case count as inside.
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a flat list into a tree: roots are comments whose ThreadSID equals string.Empty,
        /// and each root gets its replies attached recursively.
        /// </summary>
        private List<Contracts.Comment> BuildCommentTree(List<Contracts.Comment> comments)
        {
            List<Contracts.Comment> finalComments = new List<Contracts.Comment>();
            // A root with a null ThreadSID does not match string.Empty, so it is not returned as a
            // root.
            comments.FindAll(c => c.ThreadSID == string.Empty)
                .ForEach(c =>
                    {
                        // Children are attached before the root is added, so every returned root
                        // already carries its full subtree.
                        GetChildren(c, comments);
                        if (c.CommenterSID == _userToken.UserID)
                        {
                            c.CanEdit = true;
                        }
                        // Roots keep the order of the input list, which GetComments sorts newest
                        // first.
                        finalComments.Add(c);
                    });

            return finalComments;
        }

        /// <summary>
        /// Finds comments whose ResponseSID equals this comment's SID, sets them as SubComments and
        /// recurses into each, so nesting depth follows the chain of replies.
        /// </summary>
        private void GetChildren(Contracts.Comment c, List<Contracts.Comment> commentList)
        {
            // Each call scans the whole list, so building the tree costs about one full scan per
            // comment.
            List<Contracts.Comment> children = commentList.FindAll(cl => cl.ResponseSID == c.SID);
            // A comment with no replies keeps its existing SubComments value and does not get
            // CanEdit from this method.
            if (children.Count > 0)
            {
                if (c.CommenterSID == _userToken.UserID)
                {
                    c.CanEdit = true;
                }

                // Child lists keep the input order, newest first when called from GetComments.
                c.SubComments = children;
                c.SubComments.ForEach(sc => GetChildren(sc, commentList));
            }
        }

        /// <summary>
        /// Creates a contact from the API model and returns the new contact's SID as a string,
        /// failing when the user may not create contacts.
        /// </summary>
        public string CreateContact(Contracts.Contact c)
        {
            Obvetro.Workflow.AppService.Contact.ContactService cService = new Obvetro.Workflow.AppService.Contact.ContactService(_userToken);
            // The Create permission on Contact objects is checked before any conversion or insert.
            if (!cService.CheckPermissions(ObjectType.Contact, PermissionType.Create))
            {
                throw new Exception("Permission to create user denied");
            }

            // Do not delete, the token is not set otherwise
            c.Token = _userToken;
            // The token is set on the API model before Export; the exported profile is then cast
            // to Contact, which throws if Export produced some other ContactProfile type.
            Obvetro.Workflow.AppService.ContactProfile cp = Contracts.Contact.Converter.Export(c);
            Obvetro.Workflow.AppService.Contact newUser = cService.Insert((Obvetro.Workflow.AppService.Contact)cp);
            // Insert reports failure through the returned object's Exception property, which is
            // rethrown so the caller sees the original error.
            if (newUser.Exception != null)
            {
                throw newUser.Exception;
            }
            return newUser.SID.ToString();
        }

        /// <summary>
        /// Loads one contact by SID and converts it to the API model.
        /// </summary>
        public Contracts.Contact GetContact(string contact_sid)
        {
            Obvetro.Workflow.AppService.Contact.ContactService cService = new Obvetro.Workflow.AppService.Contact.ContactService(_userToken);
            // The call lists contacts by ID with an empty filter string and -1 for two numeric
            // arguments, passing true for both boolean flags.
            List<Obvetro.Workflow.AppService.Contact> cont = cService.List(contact_sid, true, Obvetro.Workflow.AppService.ContactSelectType.ById, "", -1, -1, true);
            // An unknown SID gives an empty list, so cont[0] throws ArgumentOutOfRangeException.
            return Contracts.Contact.Converter.Import((ContactProfile)cont[0]);
        }
    }
}
