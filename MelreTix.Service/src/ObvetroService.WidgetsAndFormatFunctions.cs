/*
 * Serves a user's task list, lists of time zones, languages and locales, an element tree of an XML
 * document, and widgets that are read, deleted, saved and listed against the caller's permission
 * bits. Task and widget lists are built the same way: client filters are deserialized, fixed
 * filters are added, a page index comes from start and count, and a sort string is checked before
 * the app service is called. Every widget list goes through WidgetsByPermission, which narrows by
 * permission and then calls WidgetsFiltered to count and page. The nested FormatFunctions class
 * holds formatting helpers bound to one Token that return HTML, CSS text, translated text or XML
 * navigators. Its threadBackground keeps state between calls, so the order of calls changes its
 * output.
 */
using Obvetro.Workflow.AppService;
using Obvetro.Workflow.AppService.Common;
using MelreTix.Service.Contracts;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Widget = MelreTix.Service.Contracts.Widget;
using InstanceTask = Obvetro.Workflow.AppService.InstanceTask;
using PermissionType = Obvetro.Workflow.AppService.PermissionType;
using Contact = Obvetro.Workflow.AppService.Contact;
using ObjectType = Obvetro.Workflow.AppService.ObjectType;
using InstanceTaskData = Obvetro.Workflow.AppService.InstanceTaskData;
using InstanceRecipientTask = Obvetro.Workflow.AppService.InstanceRecipientTask;
using UserPermission = Obvetro.Workflow.AppService.UserPermission;
using FilterService = Obvetro.Workflow.AppService.FilterService;
using WidgetType = Obvetro.Workflow.AppService.WidgetType;
using DataType = Obvetro.Workflow.AppService.DataType;

namespace MelreTix.Service
{
   public partial class ObvetroService
       
    {
        /// <summary>
        /// Adds fixed filters to the client's filters and asks InstanceRecipientTaskService for one
        /// page. start and count go through int.Parse, so text that is not a number throws, and a
        /// count of "0" raises DivideByZeroException in the page calculation.
        /// </summary>
        public DataItemsContainer GetUserTasksArray(string status, string start, string count, string sort, string dir, string filters, string total,
            string persistent)
        {
            // sort and dir are checked by BaseService.VerifySQLParams first, because both are
            // later joined into the sort string that is passed to the task service.
            BaseService.VerifySQLParams(sort, dir);
            // Deserialize can yield null here, so the code starts from an empty list and the Add
            // calls below always have a list to work on.
            List<Filter> filterlist = FilterService.Deserialize(filters);
            if (filterlist == null)
            {
                filterlist = new List<Filter>();
            }

            // The client can send an IncludePersistentTask pseudo-filter that overrides the
            // persistent argument: a value of "1" becomes "ALL" and any other value becomes "NO".
            // The pseudo-filter is then removed so it never reaches the task service as a column
            // filter.
            Filter fPersistentTask= filterlist.Find(filter => filter.Field == "IncludePersistentTask");
            if (fPersistentTask != null)
            {
                if (fPersistentTask.Data.Value == "1")
                {
                    persistent = "ALL";
                }
                else
                {
                     persistent = "NO";
                }

                filterlist.Remove(fPersistentTask);
            }

            // This filter is always added, so results are limited to rows whose UserSID equals the
            // caller's token UserID, whatever the client sent.
            Filter f = new Filter();
            f.Field = "UserSID";
            f.Data = new FilterData();
            f.Data.Value = _userToken.UserID;
            f.Data.Comparison = "eq";
            filterlist.Add(f);

            // "priority" keeps tasks whose Priority is not null. Since it is not "all", the state
            // filter further down is added as well.
            if (status == "priority")
            {
                filterlist.Add(new Filter()
                {
                    Field = "Priority",
                    Data = new FilterData() { Comparison = "not null" }
                });
            }

            // "pastdue" compares DueDate with the current UTC time written by DateTime.ToString,
            // which uses the current culture's format, with "lt". The open-state filter below is
            // also added.
            if (status == "pastdue")
            {
                filterlist.Add(new Filter()
                {
                    Field = "DueDate",
                    Data = new FilterData()
                    {
                        Type = "date",
                        Value = DateTime.UtcNow.ToString(),
                        Comparison = "lt"
                    }
                });
            }

            // Any status other than "all" adds a state filter. "completed" gives TaskStateF eq
            // "Completed". Every other status, including priority and pastdue, gives an "in" match
            // on the pipe-separated list "Initialized|Started".
            if (status != "all")
            {
                filterlist.Add(new Filter()
                {
                    Field = "TaskStateF",
                    Data = new FilterData()
                    {
                        Value = status == "completed" ? "Completed" : "Initialized|Started",
                        Comparison = status == "completed" ? "eq" : "in"
                    }
                });
            }

            // persistent is compared case-insensitively. "YES" keeps only rows with
            // IsPersistentTask = 4096, "ALL" adds no filter, and null, empty, "NO" or any other
            // text keeps only rows with IsPersistentTask = 0. For example, "no" takes the second
            // branch and adds the 0 filter.
            if (!string.IsNullOrEmpty(persistent) && persistent.Equals("YES", StringComparison.InvariantCultureIgnoreCase))
            {
                filterlist.Add(new Filter()
                {
                    Field = "IsPersistentTask",
                    Data = new FilterData()
                    {
                        Type = "int",
                        Value = "4096",
                        Comparison = "eq"
                    }
                });
            }
            else if (string.IsNullOrEmpty(persistent) || !persistent.Equals("ALL", StringComparison.InvariantCultureIgnoreCase))
            {
                filterlist.Add(new Filter()
                {
                    Field = "IsPersistentTask",
                    Data = new FilterData()
                    {
                        Type = "int",
                        Value = "0",
                        Comparison = "eq"
                    }
                });
            }

            // If total is not a number, TryParse leaves totalCount at 0, and that value is passed
            // on to UserList.
            int totalCount = 0;
            int.TryParse(total, out totalCount);
            // The page index is the offset divided by the page size in integer division. For
            // example, start "50" with count "25" gives page 2, and start "30" with count "25"
            // truncates to page 1.
            int page = Convert.ToInt32(int.Parse(start) / int.Parse(count));
            // An empty sort falls back to "CreatedDate DESC". Otherwise sort and dir are joined by
            // one space, for example "DueDate" and "ASC" give "DueDate ASC".
            string _sort = string.IsNullOrEmpty(sort) ? "CreatedDate DESC" : sort + " " + dir;

            // The joined sort string is rejected if it contains any of ; * ' / or the pair "--". A
            // plain Exception is thrown before any service is created.
            bool malicious = Regex.IsMatch(_sort, @"[;*'/]|(--)", RegexOptions.IgnoreCase);
            if (malicious)
            {
                throw new Exception("Invalid sort param characters");
            }

            DataItemsContainer items;
            InstanceRecipientTask.InstanceRecipientTaskService irtService = new InstanceRecipientTask.InstanceRecipientTaskService(_userToken);
            // The page index, the parsed page size, the sort string, the full filter list and the
            // parsed total go to UserList, and its container is returned unchanged.
            items = irtService.UserList(page, int.Parse(count), _sort, filterlist, totalCount, true);

            return items;
        }

        /// <summary>
        /// Each row holds two objects, and both are the time zone Id, so the pair can serve as a
        /// value and a label in a list.
        /// </summary>
        public object[][] ListTimeZones()
        {
            new Contact.ContactService(_userToken);
            TimeZoneInfo[] timeZones = System.TimeZoneInfo.GetSystemTimeZones().ToArray();
            object[][] tz = new object[timeZones.Length - 1][];

            for (int i = 0; i < timeZones.Length - 1; i++)
            {
                tz[i] = new object[] { timeZones[i].Id, timeZones[i].Id };
            }
            return tz;
        }

        /// <summary>
        /// Each row pairs a language SID with its LanguageName, in the order that
        /// LanguageService.List returns them.
        /// </summary>
        public object[][] ListLanguages()
        {
            Language.LanguageService serv = new Language.LanguageService(_userToken);
            Obvetro.Workflow.AppService.LanguageList list = serv.List();
            object[][] theList = new object[list.Count][];

            for (int i = 0; i < list.Count; i++)
            {
                theList[i] = new object[] { list[i].SID, list[i].LanguageName };
            }
            return theList;
        }

        /// <summary>
        /// Only specific cultures are used, such as en-US and not the neutral en. Each row pairs
        /// the culture Name with its DisplayName.
        /// </summary>
        public object[][] ListLocales()
        {
            CultureInfo[] cultures = System.Globalization.CultureInfo.GetCultures(CultureTypes.SpecificCultures);
            object[][] displayLocales = new object[cultures.Length - 1][];

            for (int i = 0; i < cultures.Length - 1; i++)
            {
                displayLocales[i] = new object[] { cultures[i].Name, cultures[i].DisplayName };
            }
            return displayLocales;
        }

        /// <summary>
        /// XDocument.Parse throws XmlException on malformed text. The root node's Path is the
        /// prefix that is in scope for the root's namespace, then ":" and the local name. An
        /// element with no prefixed namespace gets "def", so &lt;feed&gt; in a default namespace
        /// gives "def:feed".
        /// </summary>
        public XPathTreeNode GenerateNodeTree(string xml)
        {
            XElement feed = XDocument.Parse(xml).Root;

            string ns = feed.GetPrefixOfNamespace(feed.Name.Namespace);
            if (string.IsNullOrEmpty(ns))
            {
                ns = "def";
            }

            XPathTreeNode rootNode = new XPathTreeNode() { NodeName = feed.Name.LocalName, Path = ns + ":" + feed.Name.LocalName };
            AppendTreeNodes(feed, rootNode);

            return rootNode;
        }

        /// <summary>
        /// Walks the tree depth-first and appends one child node per element, in document order.
        /// Each Path holds only that element's own prefix:localname, not the chain from the root,
        /// and the same "def" fallback applies. ChildNodes is created on first visit, so leaf nodes
        /// end up with an empty list instead of null. The recursion depth equals the XML nesting
        /// depth.
        /// </summary>
        private void AppendTreeNodes(XElement element, XPathTreeNode treeNode)
        {
            treeNode.ChildNodes = (treeNode.ChildNodes ?? new List<XPathTreeNode>());

            element.Elements().ToList().ForEach(e => {
                string ns = e.GetPrefixOfNamespace(e.Name.Namespace);

                if (string.IsNullOrEmpty(ns))
                {
                    ns = "def";
                }

                XPathTreeNode node = new XPathTreeNode() { NodeName = e.Name.LocalName, Path = ns + ":" + e.Name.LocalName };
                treeNode.ChildNodes.Add(node);

                AppendTreeNodes(e, node);
            });
        }

        #region Widget

        /// <summary>
        /// The widget is returned only if its ObjectPermissions bitmask has the ViewConfig bit or
        /// the Run bit set. Otherwise a plain Exception is thrown.
        /// </summary>
        public Widget WidgetGet(string sid)
        {
            Widget widget = null;
            Obvetro.Workflow.AppService.Widget.WidgetService service = new Obvetro.Workflow.AppService.Widget.WidgetService(_userToken);
            Obvetro.Workflow.AppService.Widget appSvc = service.Select(sid);

            if ((appSvc.ObjectPermissions & (int)PermissionType.ViewConfig) != 0 ||
               (appSvc.ObjectPermissions & (int)PermissionType.Run) != 0)
            {
                widget = Widget.Converter.Import(service.Select(sid));
            }
            else
            {
                 throw new Exception("You do not have permission to view or executre this widget");
            }

                return widget;

        }

        /// <summary>
        /// The admin list needs the ViewConfig permission and shows widgets whether or not they are
        /// user-selectable.
        /// </summary>
        public Widget.List WidgetAdminList(string start, string count, string sort, string dir, string filters)
        {
            return WidgetsByPermission(start, count, sort, dir, "ViewConfig", filters, false, string.Empty);
        }

        /// <summary>
        /// The user list needs the Run permission and adds the UserSelectable = 1 filter.
        /// </summary>
        public Widget.List WidgetUserList(string start, string count, string sort, string dir, string filters)
        {
            return WidgetsByPermission(start, count, sort, dir, "Run", filters, true, string.Empty);
        }

        /// <summary>
        /// Passes start and count as "0", which makes WidgetsFiltered keep page 0 instead of
        /// dividing. Results are sorted by Name with an empty direction.
        /// </summary>
        public Widget.List WidgetUserListAll()
        {
            return WidgetsByPermission("0", "0", "Name", string.Empty, "Run", string.Empty, false, string.Empty);
        }

        /// <summary>
        /// widgetType must be a WidgetType member name or a numeric string. Enum.Parse there is
        /// case-sensitive and throws ArgumentException for anything else.
        /// </summary>
        public Widget.List WidgetUserListByType(string widgetType)
        {
            return WidgetsByPermission("0", "0", "Name", string.Empty, "Run", string.Empty, false, widgetType);
        }

        /// <summary>
        /// Returns 0 without deleting anything if the caller's ObjectPermissions lack the Delete
        /// bit. Otherwise it returns the result of service.Delete cast to int.
        /// </summary>
        public int WidgetDelete(string sid)
        {
            int retVal = 0;
            Obvetro.Workflow.AppService.Widget.WidgetService service = new Obvetro.Workflow.AppService.Widget.WidgetService(_userToken);
            Obvetro.Workflow.AppService.Widget appSvc = service.Select(sid);

            if ((appSvc.ObjectPermissions & (int)PermissionType.Delete) != 0)
            {
               retVal = (int) service.Delete(appSvc);
            }

            return retVal;
        }

        /// <summary>
        /// An empty SID means a new widget, which needs the Create permission on the Widget object
        /// type. Any other SID means an update, which needs Edit. Both checks are made at type
        /// level through CheckPermissions. The method returns the argument object as it came in,
        /// and the results of Insert and Update are not read.
        /// </summary>
        public Widget WidgetSave(Widget w)
        {
            Obvetro.Workflow.AppService.Widget.WidgetService service = new Obvetro.Workflow.AppService.Widget.WidgetService(_userToken);

            if (string.IsNullOrEmpty(w.SID))
            {
                if (service.CheckPermissions(ObjectType.Widget, PermissionType.Create))
                {
                    service.Insert(Widget.Converter.Export(w));
                }
                else
                {
                    throw new Exception("Permission to insert denied");
                }
            }
            else
            {
                if (service.CheckPermissions(ObjectType.Widget, PermissionType.Edit))
                {
                    service.Update(Widget.Converter.Export(w));
                }
                else
                {
                    throw new Exception("Permission to update denied");
                }
            }

            return w;
        }

        /// <summary>
        /// Builds the filter list first: client filters, then an optional UserSelectable filter,
        /// then an optional Type filter. It then reads the caller's widget permissions that hold
        /// every bit of the requested permission type. If a permission has the fixed owner SID, all
        /// widgets that match the filters are queried. Otherwise an "in" filter limits the query to
        /// the owner SIDs of widget-level permissions. If no permission qualifies, an empty list is
        /// returned and no query is made.
        /// </summary>
        public  Widget.List WidgetsByPermission(string start, string count, string sort, string dir, string permissiontype, 
            string filters, bool userSelectableOnly, string widgetType)
        {
            UserPermission[] objectTypePermissions = null;
            Widget.List lst = new Widget.List();
            List<Filter> filterList = FilterService.Deserialize(filters);
            if (filterList == null)
            {
                filterList = new List<Filter>();
            }
            if (userSelectableOnly)
            {
                Filter filterSelectable = new Filter();
                filterSelectable.Field = "UserSelectable";
                FilterData dataSelectable = new FilterData();
                dataSelectable.Comparison = "eq";
                dataSelectable.Value = "1";
                dataSelectable.Type = "int";
                filterSelectable.Data = dataSelectable;
                filterList.Add(filterSelectable);
            }

            if (!string.IsNullOrEmpty(widgetType))
            {
                Filter filterType = new Filter();
                filterType.Field = "Type";
                FilterData dataType = new FilterData();
                dataType.Comparison = "eq";
                // The Type filter stores the enum's integer value as text, because the filter
                // compares it with Type "int".
                dataType.Value = ((int)Enum.Parse(typeof(WidgetType), widgetType)).ToString();
                dataType.Type = "int";
                filterType.Data = dataType;
                filterList.Add(filterType);
            }

            Obvetro.Workflow.AppService.Widget.WidgetService service = new Obvetro.Workflow.AppService.Widget.WidgetService(_userToken);
            // permissiontype is parsed case-insensitively, so "run" and "Run" give the same mask.
            int permissionmask = (int)Enum.Parse(typeof(PermissionType), permissiontype, true);

            // Keeps rows for the Widget object type whose Permissions contain every bit of the
            // mask. For example, mask 0100 passes against Permissions 0110 but fails against 0010.
            List<UserPermission> permissions = service.GetUserPermissionsList().Where(p =>
                p.ObjectType.Equals(ObjectType.Widget) && ((p.Permissions & permissionmask) == permissionmask)).ToList();

            // A qualifying permission owned by this fixed SID, compared case-insensitively, is
            // treated as covering all widgets, so no SID filter is added below.
            UserPermission[] perms = permissions.Where(p => p.OwnerSID.Equals("BB6CB26B-D179-4763-B2CB-69D107DFD1D8",
            StringComparison.InvariantCultureIgnoreCase)).ToArray();

            // This branch runs only when no row has that owner but at least one row qualified.
            if (!(perms.Length > 0) && permissions.Count > 0)
            {
                // we need to do some more filtering of the items in the list
                objectTypePermissions = permissions.Where(p => p.OwnerType.Equals(ObjectType.Widget)).ToArray();

                // Joins the non-empty OwnerSIDs with "|" into the value of an "in" filter. For
                // example, three widget permissions give "s1|s2|s3".
                string sSids = string.Empty;
                if (objectTypePermissions.Length > 0)
                {
                    for (int i = 0; i < objectTypePermissions.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(objectTypePermissions[i].OwnerSID))
                        {
                            sSids += objectTypePermissions[i].OwnerSID;
                            if (i < objectTypePermissions.Length - 1)
                            {
                                sSids += "|";
                            }
                        }
                    }
                    Filter sid_filter = new Filter();
                    sid_filter.Field = "SID";
                    sid_filter.Data = new FilterData();
                    sid_filter.Data.Type = "guid";
                    sid_filter.Data.Comparison = "in";
                    sid_filter.Data.Value = sSids;

                    // The SID filter is put ahead of the client's filters at position 0.
                    filterList.Insert(0, sid_filter);
                }
            }

            // The query runs when the fixed-owner permission exists or the branch above ran. When
            // no permission qualified, lst stays the empty Widget.List created at the start.
            if ((perms.Length > 0) || (objectTypePermissions != null))
            {
                // since this is the official list of widget objects, only send the widgets that match this list.
                lst = WidgetsFiltered(start, count, sort, dir, filterList);
            }

            return lst;
        }

        /// <summary>
        /// Makes two calls with the same filters: a count of every match, which becomes
        /// TotalItemCnt whatever the page size, and the page itself. The count call gets its own
        /// copy of the list, so anything it does to its list does not reach the list used for the
        /// page query. The Filter objects themselves are shared between the two lists.
        /// </summary>
        private Widget.List WidgetsFiltered(string start, string count, string sort, string dir, List<Filter> filterList)
        {
            BaseService.VerifySQLParams(sort, dir);
            Obvetro.Workflow.AppService.Widget.WidgetService service = new Obvetro.Workflow.AppService.Widget.WidgetService(_userToken);

            int count1 = 0;
            List<Filter> countFilters = (filterList != null) ? new List<Filter>(filterList.ToArray()) : null; 
            
            count1 = service.WidgetsFilterCountList(countFilters);

            // The page stays 0 when start or count is "0", which avoids the division for the
            // "0"/"0" calls. Otherwise it is integer division, for example start "40" with count
            // "20" gives page 2.
            int page = 0;
            if (start != "0" && count != "0")
            {
                page = Convert.ToInt32(int.Parse(start) / int.Parse(count));

            }
            // An empty sort gives an empty string, and dir is then ignored. "Name" with an empty
            // dir gives "Name " with a trailing space.
            string _sort = string.IsNullOrEmpty(sort) ? string.Empty : sort + " " + dir;
            // Each app-service widget on the page is converted to the contract type through
            // Widget.Converter.Import.
            var widgets = service.WidgetList(page, int.Parse(count), _sort, filterList)
                         .Select(widget => Widget.Converter.Import(widget)).ToList();

            return new Widget.List { TotalItemCnt = count1, Items = widgets };
        }

        #endregion


        public partial class FormatFunctions
        {
            /// <summary>
            /// The Token is kept for every service these helpers create. The Localizer is built
            /// from the same Token in the constructor.
            /// </summary>
            Token _t;
            Localizer _localizer;

            public FormatFunctions(Token t)
            {
                _t = t;
                _localizer = new Localizer(_t);
            }

            /// <summary>
            /// Only "#" is escaped, so "a#b" becomes "a%23b". All other characters are left
            /// unchanged.
            /// </summary>
            public string cleanurl(string url)
            {
                return url.Replace("#", "%23");
            }

            /// <summary>
            /// Passes a null meta value, which selects the mode that finds and links URLs inside
            /// free text.
            /// </summary>
            public string formatLinks(string sDataValue)
            {
                return formatLinks(sDataValue, null);
            }

            /// <summary>
            /// Returns 1 or 0 instead of a bool. It looks up the caller's contact by the token
            /// UserID and returns 1 when the upper-cased Group text contains the fixed group SID as
            /// a substring.
            /// </summary>
            public int isAdministrator()
            {
                Contact.ContactService service = new Contact.ContactService(_t);
                Contact contact = service.Select(_t.UserID).FirstOrDefault();
                if (contact.Group != null && contact.Group.ToUpper().Contains("A03BDD24-A0BA-4071-9A5B-2833C865EC3D"))
                {
                    return 1;
                }
                return 0;
            }
           

         public string formatLinks(string sDataValue, string sMetaValue2)
            {
                if (!string.IsNullOrEmpty(sMetaValue2) && sMetaValue2 == "Hyperlink")
                {
                    string url = sDataValue.Trim();
                    if (url.Contains(":\\") || url.StartsWith("\\\\"))
                    {
                        if (!url.Contains("://"))
                            url = "file://" + url.Replace("\\", "/");
                    }
                    else if (!url.Contains("://"))
                    {
                        url = "http://" + url;
                    }

                    string text = WebUtility.HtmlEncode(sDataValue.Trim());
                    if (IsLinkScheme(url.Substring(0, url.IndexOf("://"))))
                    {
                        sDataValue = "<a href=\"" + WebUtility.HtmlEncode(url) + "\" target=\"_blank\">" + text + "</a>";
                    }
                    else
                    {
                        sDataValue = text;
                    }
                }
                else
                {
                    // In the other mode the whole value is HTML-encoded first, and then each http,
                    // https or ftp URL found in it is wrapped in an anchor that uses the match as
                    // both href and text. Because matching runs on the encoded text, an "&" in a
                    // URL appears as "&amp;" inside the href.
                    Regex r = new Regex(@"(http|ftp|https):\/\/[\w\-_]+(\.[\w\-_]+)+([\w\-\.,@?^=%&amp;:/~\+#]*[\w\-\@?^=%&amp;/~\+#])?", RegexOptions.IgnoreCase);

                    sDataValue = r.Replace(WebUtility.HtmlEncode(sDataValue), delegate(Match m)
                    {
                        return "<a href=\"" + m.Value + "\" target=\"_blank\">" + m.Value + "</a>";
                    });
                }

                return sDataValue;
            }

            /// <summary>
            /// Compares the scheme case-insensitively with the http, https, ftp and file constants,
            /// so schemes such as javascript or mailto give false and are not rendered as links.
            /// </summary>
            private static bool IsLinkScheme(string scheme)
            {
                return scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    || scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                    || scheme.Equals(Uri.UriSchemeFtp, StringComparison.OrdinalIgnoreCase)
                    || scheme.Equals(Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase);
            }
        

            /// <summary>
            /// Builds a &lt;LineItems&gt; document with these parts: an optional header item with
            /// RowNum 0, one LineItem per non-empty row with RowNum equal to its index plus 1, and
            /// an optional sum item, also with RowNum 0. Each LineItem's text is the raw row, and
            /// its Row child holds the cells formatted by column style. Rows are cells joined by
            /// ";;" with a trailing ";;".
            /// </summary>
            public XPathNavigator getLineItemData(string irt_sid, string data_sid)
            {
                InstanceTaskData.InstanceTaskDataService itService = new InstanceTaskData.InstanceTaskDataService(_t);
                List<InstanceTaskData> idList = itService.ListByRecipientAndQuestion(irt_sid, data_sid);

                Obvetro.Workflow.AppService.FormBuilder.QuestionLineItemColumnList cList = new Obvetro.Workflow.AppService.FormBuilder.QuestionLineItemColumn.QuestionLineItemColumnService(_t).List(data_sid);
                Obvetro.Workflow.AppService.FormBuilder.Question.QuestionService questionService = new Obvetro.Workflow.AppService.FormBuilder.Question.QuestionService(_t);

                Obvetro.Workflow.AppService.FormBuilder.Question liSum = questionService.GetLineItemSumFromLineItem(data_sid);

                // create the XML
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("LineItems");
                doc.AppendChild(root);

                // add the grid headers first
                if (cList != null && cList.Count > 0)
                {
                    // The header text is each column label followed by ";;", for example
                    // "Qty;;Price;;". The same text is used for both the LineItem and its Row.
                    string gridHeaderValue = "";
                    for (int i = 0; i < cList.Count; i++)
                    {
                        gridHeaderValue += cList[i].ColumnLabel + ";;";
                    }

                    XmlElement element = doc.CreateElement("LineItem");
                    element.InnerText = gridHeaderValue;

                    XmlElement elementRow = doc.CreateElement("Row");
                    elementRow.InnerText = gridHeaderValue;

                    XmlElement elementRowNum = doc.CreateElement("RowNum");
                    elementRowNum.InnerText = "0";

                    element.AppendChild(elementRow);
                    element.AppendChild(elementRowNum);

                    root.AppendChild(element);
                }


                // add each item
                List<string> stringList = new List<string>();
                string[] lineItemValuesArr = null;

                // A single LineItem record whose MetaValue2 contains "@@" holds every row,
                // separated by "@@". Each piece has a leading part up to its first ";;", and that
                // part is cut off. For example, "k;;1;;2;;@@k;;3;;4;;" gives "1;;2;;" and
                // "3;;4;;". A piece with no ";;" gets IndexOf -1, so Substring(1) drops only its
                // first character.
                if (idList != null && idList.Count == 1 && (idList[0].DataType == DataType.LineItem)
                    && !string.IsNullOrEmpty(idList[0].MetaValue2) && idList[0].MetaValue2.Contains("@@"))
                {
                    //may contain @@ in its value. we need to use MetaValue2 to get the original complete Value
                    lineItemValuesArr = idList[0].MetaValue2.Split(new string[] { "@@" }, StringSplitOptions.None);
                    for (int i = 0; i < lineItemValuesArr.Length; i++)
                    {
                        lineItemValuesArr[i] = (!string.IsNullOrEmpty(lineItemValuesArr[i])) ? lineItemValuesArr[i].Substring(lineItemValuesArr[i].IndexOf(";;") + 2) : lineItemValuesArr[i];
                    }
                }
                else
                {
                    //we will use IDList instead
                    if (idList != null && idList.Count > 0)
                    {
                        // In this case each record's Value is taken as one row, in the order the
                        // service returned them.
                        for (int i = 0; i < idList.Count; i++)
                        {
                            stringList.Add(idList[i].Value);
                        }
                        lineItemValuesArr = stringList.ToArray();
                    }
                }

                if (lineItemValuesArr != null && lineItemValuesArr.Length > 0)
                {
                    for (int i = 0; i < lineItemValuesArr.Length; i++)
                    {
                        // Empty rows are skipped, but RowNum still comes from the array index. So
                        // rows "" and "a;;" give one item with RowNum 2.
                        if (lineItemValuesArr[i] != null && !string.IsNullOrEmpty(lineItemValuesArr[i]))
                        {
                            XmlElement element = doc.CreateElement("LineItem");
                            element.InnerText = lineItemValuesArr[i]; //this value is for all RAW purposes, export, excel

                            XmlElement elementRowNum = doc.CreateElement("RowNum");
                            elementRowNum.InnerText = (i + 1).ToString();

                            XmlElement elementRow = doc.CreateElement("Row");
                            string[] idValues = lineItemValuesArr[i].Split(new string[] { ";;" }, StringSplitOptions.None);
                            string formattedInnerText = "";
                            // The loop stops one short because the trailing ";;" leaves an empty
                            // last piece: "1;;2;;" splits into "1", "2" and "". Cell v is
                            // formatted with column v's ColumnStyle, so cells are matched to
                            // columns by position.
                            for (int v = 0; v < idValues.Length - 1; v++)
                            {
                                formattedInnerText += questionService.FormatLineItemValue(idValues[v], cList[v].ColumnStyle) + ";;";
                            }
                            elementRow.InnerText = formattedInnerText; //use this for DISPLAY purposes. converted human readable date. length

                            element.AppendChild(elementRow);
                            element.AppendChild(elementRowNum);
                            root.AppendChild(element);
                        }
                    }
                }

                //Process SUM
                if (liSum != null)
                {
                    // The sum row is read from the sum question's data for the same recipient
                    // task. Only the first record is used, and it is formatted with the same
                    // columns as the line items.
                    List<InstanceTaskData> lstInstanceTaskDataActual_sum = itService.ListByRecipientAndQuestion(irt_sid, liSum.SID);
                    if (lstInstanceTaskDataActual_sum != null && lstInstanceTaskDataActual_sum.Count() > 0)
                    {
                        XmlElement element = doc.CreateElement("LineItem");
                        element.InnerText = lstInstanceTaskDataActual_sum[0].Value; //this value is for all RAW purposes, export, excel

                        XmlElement elementRowNum = doc.CreateElement("RowNum");
                        elementRowNum.InnerText = "0";

                        XmlElement elementRow = doc.CreateElement("Row");
                        string[] idValues = lstInstanceTaskDataActual_sum[0].Value.Split(new string[] { ";;" }, StringSplitOptions.None);
                        string formattedInnerText = "";
                        for (int v = 0; v < idValues.Length - 1; v++)
                        {
                            formattedInnerText += questionService.FormatLineItemValue(idValues[v], cList[v].ColumnStyle) + ";;";
                        }
                        elementRow.InnerText = formattedInnerText; //use this for DISPLAY purposes. converted human readable date. length

                        element.AppendChild(elementRow);
                        element.AppendChild(elementRowNum);
                        root.AppendChild(element);
                    }

                }

                // Returns a navigator over the whole document, so callers read it with XPath
                // instead of through the DOM.
                return doc.CreateNavigator();
            }

            /// <summary>
            /// Splits on ";;" and leaves out the empty piece after the trailing separator. Each
            /// remaining piece becomes the TextToShow of its own Value. For example, "a;;b;;" gives
            /// two Values showing "a" and "b".
            /// </summary>
            public XPathNavigator getSeparateLineItemValues(string sLIValues)
            {
                //Used by QuestionListGrid to process multiple line item entries in 1 cell
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("Values");
                doc.AppendChild(root);

                string[] liValues = sLIValues.Split(new string[] { ";;" }, StringSplitOptions.None);
                for (int i = 0; i < liValues.Length - 1; i++)
                {
                    XmlElement element = doc.CreateElement("Value");
                    element.InnerText = sLIValues; //this value is for all RAW purposes, export, excel

                    XmlElement elementRowNum = doc.CreateElement("TextToShow");
                    elementRowNum.InnerText = liValues[i];

                    element.AppendChild(elementRowNum);
                    root.AppendChild(element);

                }
                return doc.CreateNavigator();
            }

            /// <summary>
            /// Returns the PersistenceVersion of the instance task with the given SID, which is the
            /// result of Select used directly.
            /// </summary>
            public int getPreviousRequestRecordIterationCount(string sid)
            {
                InstanceTask.InstanceTaskService service = new InstanceTask.InstanceTaskService(_t);
                InstanceTask it = service.Select(sid);
                return it.PersistenceVersion;
            }

            // A persisted iteration of the same process task that came before the given one.
            private static bool IsPreviousIteration(InstanceTask task, InstanceTask current)
            {
                return task.TaskSID == current.TaskSID && task.PersistenceVersion < current.PersistenceVersion;
            }

            /// <summary>
            /// Builds a &lt;Records&gt; document from the persistent tasks of the same instance,
            /// keeping only earlier versions of the same task. They are ordered by the first
            /// recipient task's EndDate, newest first. An unknown sid gives an empty Records root.
            /// </summary>
            public XPathNavigator getPreviousRequestRecordIterations(string sid)
            {
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("Records");
                doc.AppendChild(root);

                InstanceTask.InstanceTaskService service = new InstanceTask.InstanceTaskService(_t);
                InstanceTask instanceTask = service.Select(sid);

                if (instanceTask != null)
                {
                    InstanceTaskList itlist = service.ListPersistentTasksWithData(
                    instanceTask.InstanceSID, false, false, false);

                    if (itlist != null)
                    {
                        foreach (InstanceTask persistentTask in itlist.Where(task => IsPreviousIteration(task, instanceTask)).OrderByDescending(task =>
                        task.RecipientTasks.FirstOrDefault().EndDate))
                        {
                            // Only the first recipient task of each iteration is reported: its
                            // SID, its completer's SID and name, and its formatted end date.
                            InstanceRecipientTask irtask = persistentTask.RecipientTasks.FirstOrDefault();

                            XmlElement elementRecord = doc.CreateElement("Record");

                            XmlElement elementRecordIRTSid = doc.CreateElement("IRTSid");
                            elementRecordIRTSid.InnerText = irtask.SID;


                            XmlElement elementCompletedBy = doc.CreateElement("CompletedBySID");
                            elementCompletedBy.InnerText = irtask.Completer.SID;

                            XmlElement elementCompletedByName = doc.CreateElement("CompletedByName");
                            elementCompletedByName.InnerText = irtask.Completer.Name;

                            XmlElement elementEndDate = doc.CreateElement("EndDateF");
                            elementEndDate.InnerText = irtask.EndDateF;

                            // Children are appended in this order, which differs from the order
                            // they were created in, so a consumer that reads them by position sees
                            // CompletedBySID first and EndDateF last.
                            elementRecord.AppendChild(elementCompletedBy);
                            elementRecord.AppendChild(elementCompletedByName);
                            elementRecord.AppendChild(elementRecordIRTSid);
                            elementRecord.AppendChild(elementEndDate);
                            root.AppendChild(elementRecord);

                        }
                    }
                }

                return doc.CreateNavigator();
            }

            /// <summary>
            /// Splits the IDs on commas without trimming, so "a, b" passes " b" as the second ID.
            /// For each ID, the file info is looked up on the instance, and the
            /// "formatted_filename" entry supplies both the raw text and the name. The Dictionary
            /// indexer throws KeyNotFoundException if that key is absent.
            /// </summary>
            public XPathNavigator getSeparateFileAttachementsFromInstance(string instance_sid, string sAttachmentIDs)
            {
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("Attachements");
                doc.AppendChild(root);

                Attachment.AttachmentService service = new Attachment.AttachmentService(_t);
                // xml format for attachments
                string[] attachmentIDs = sAttachmentIDs.Split(',');

                for (int i = 0; i < attachmentIDs.Length; i++)
                {
                    Dictionary<string, string> info = service.GetFileInfo(instance_sid, "instance", attachmentIDs[i],
                        "attribute");
                   
                    XmlElement element = doc.CreateElement("Attachement");
                    element.InnerText = info["formatted_filename"]; //this value is for all RAW purposes, export, excel

                    XmlElement elementAttachmentID = doc.CreateElement("AttachementID");
                    elementAttachmentID.InnerText = attachmentIDs[i];

                    XmlElement elementAttachmentName = doc.CreateElement("AttachementName");
                    elementAttachmentName.InnerText = info["formatted_filename"];

                    element.AppendChild(elementAttachmentID);
                    element.AppendChild(elementAttachmentName);
                    root.AppendChild(element);

                }
                return doc.CreateNavigator();
            }

            /// <summary>
            /// Pairs names and IDs by position after splitting both on commas. The names decide how
            /// many items are made, so the ID list must have at least as many entries, or the ID
            /// lookup goes out of range. Every name after the first gets a leading space in
            /// AttachementName so that joined names read "a, b". The raw text keeps the value
            /// exactly as it was split.
            /// </summary>
            public XPathNavigator getSeparateFileAttachements(string sAttachmentNames, string sAttachmentIDs)
            {
                //Used by QuestionListGrid to process multiple attachment entries in 1 cell
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("Attachements");
                doc.AppendChild(root);

                string[] values = sAttachmentNames.Split(',');
                string[] attachmentIDs = sAttachmentIDs.Split(',');

                for (int i = 0; i < values.Length; i++)
                {
                    XmlElement element = doc.CreateElement("Attachement");
                    element.InnerText = values[i]; //this value is for all RAW purposes, export, excel

                    XmlElement elementAttachmentID = doc.CreateElement("AttachementID");
                    elementAttachmentID.InnerText = attachmentIDs[i];

                    XmlElement elementAttachmentName = doc.CreateElement("AttachementName");

                    if (i == 0)
                    {
                        elementAttachmentName.InnerText = values[i];
                    }
                    else
                    {
                        elementAttachmentName.InnerText = " " + values[i];
                    }

                    element.AppendChild(elementAttachmentID);
                    element.AppendChild(elementAttachmentName);
                    root.AppendChild(element);

                }
                return doc.CreateNavigator();
            }

            /// <summary>
            /// State for threadBackground. The counter starts at -1 so that the first new thread
            /// gets index 0, and _lastThreadSID holds the SID from the previous call. The state
            /// belongs to each FormatFunctions instance, so a new instance starts the cycle again.
            /// </summary>
            int _threadColorCount = -1;
            string _lastThreadSID = null;
            /// <summary>
            /// Seven colors, used in turn as the thread changes.
            /// </summary>
            Color[] _threadColors = {
                                        Color.LightBlue,
                                        Color.LightCoral,
                                        Color.LightCyan,
                                        Color.LightGray,
                                        Color.LightGreen,
                                        Color.LightSkyBlue,
                                        Color.LightSeaGreen
                                    };

            /// <summary>
            /// Meant to be called once per row, in display order. The color moves forward only when
            /// the SID differs from the previous call's SID, so consecutive rows of one thread
            /// share a color. A thread that comes back after another thread gets the next color,
            /// not its old one, and the eighth change wraps back to index 0. A null or empty SID
            /// gives white and leaves the state unchanged.
            /// </summary>
            public string threadBackground(string threadSID)
            {
                string color = "#ffffff;";
                if (!string.IsNullOrEmpty(threadSID))
                {
                    if (!threadSID.Equals(_lastThreadSID))
                    {
                        _lastThreadSID = threadSID;
                        _threadColorCount++;

                        if (_threadColorCount >= _threadColors.Length)
                        {
                            _threadColorCount = 0;
                        }
                    }

                    // Masking with 0xffffff drops the alpha byte of ToArgb, and "X6" writes the
                    // remaining RGB value as six uppercase hex digits with leading zeros.
                    color = "#" + (_threadColors[_threadColorCount].ToArgb() & 0xffffff).ToString("X6");
                }

                return "background-color:" + color + ";border-bottom:solid 1px #bbbbbb;";
            }

            /// <summary>
            /// Passes the text to the Localizer created in the constructor, so the translation
            /// depends on the Token given to this instance.
            /// </summary>
            public string translate(string text)
            {
                return _localizer.Translate(text);
            }

        }
    }
}
