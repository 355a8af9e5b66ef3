using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Data;
using System.Xml.Linq;


using SPS = Obvetro.Workflow.AppService;
using CNTs = MelreTix.Service.Contracts;
using Obvetro.Common;
using System.Net.Mail;
using Obvetro.ObjConversionService;

namespace MelreTix.Service
{
    public partial class ObvetroService
    {
        public Contracts.Report.List GetMyReports(string report_type, string search, int start, int count)
        {
            CNTs.Report.List sr = null;
            SPS.Report50.Service reportServ = new Obvetro.Workflow.AppService.Report50.Service(_userToken);

            SPS.Report50.ReportType? rt = null;

            List<Obvetro.Workflow.AppService.Report50.Report> reports = null;

            if (String.IsNullOrEmpty(search) || search == "*")
            {
                reports = reportServ.List("", SPS.Report50.ReportFilterType.All, rt);
            }
            else
            {
                reports = reportServ.List(search, SPS.Report50.ReportFilterType.NameSearch, rt);
            }

            if (reportServ.CheckPermissions(SPS.ObjectType.Report, SPS.PermissionType.Run))
            {
                var items = reports.Where(r => r.HideInMyReports == false && (reportServ.CheckPermissions(SPS.ObjectType.Report, r.SID, SPS.PermissionType.Run) || reportServ.CheckPermissions(SPS.ObjectType.Report, r.CategorySID, SPS.PermissionType.Run))).Select(r => CNTs.Report.Converter.Import(r)).OrderBy(r => r.Category).ThenBy(r => r.Name).ToList<Contracts.Report>();

                sr = new MelreTix.Service.Contracts.Report.List();
                sr.TotalItemCnt = items.Count;
                if (count > items.Count)
                    sr.Items = items;
                else
                {
                    int actcount = count;
                    if ((start + count) > items.Count)
                        actcount = items.Count - start;
                    sr.Items = items.GetRange(start, actcount);
                }
                    
            }
            else
                throw new Exception("Permission to view denied");

            return sr;
        }

        public void CacheUserPerms()
        {
            SPS.Role.RoleService roleServ = new SPS.Role.RoleService(_userToken);
            roleServ.CachePermissions();
        }

        #region Roles

        public CNTs.Role.List GetObjectRoles(string objectSid, string objectType, string categorySid, string sort)
        {
            List<CNTs.Role> roles = new SPS.Role.RoleService(_userToken).ListObjectRoles(objectSid, (SPS.ObjectType)Enum.Parse(typeof(SPS.ObjectType), objectType), categorySid, sort).Select(obj => CNTs.Role.Converter.Import(obj)).OrderBy<CNTs.Role, string>(r => r.Name).ToList<CNTs.Role>();

            CNTs.Role.List sr = new CNTs.Role.List() { Items = roles };
            sr.TotalItemCnt = roles.Count;
            return sr;
        }

        public object[][] ListObjectRolesForSimpleSelect(string sObjectType, string sObjectSID)
        {
            return GetObjectRoles(sObjectSID, sObjectType, null, null).Items.Select(r => new object[] { r.SID, r.Name }).ToArray();
        }

        public CNTs.Role.List ListRolesByMember(string contact_sid)
        {
            SPS.RoleList roles = new SPS.Role.RoleService(_userToken).ListDirectlyAssociatedRoles(contact_sid);
            CNTs.Role.List list = new CNTs.Role.List();

            List<CNTs.Role> list2 = new List<CNTs.Role>(from role in roles select CNTs.Role.Converter.Import(role));
            list.Items = list2;
            list.TotalItemCnt = list2.Count;
            return list;
        }

        public CNTs.Role GetRole(string sid)
        {
            CNTs.Role role = null;
            SPS.Role r = new SPS.Role.RoleService(_userToken).Select(sid)[0];
            if (r == null)
                throw new Exception("Object not found");
            if ((r.ObjectPermissions & (int)SPS.PermissionType.ViewConfig) != (int)SPS.PermissionType.ViewConfig)
                throw new Exception("Permission denied");

            role = CNTs.Role.Converter.Import(r);
            return role;
        }

        public CNTs.Role GetRoleByObject(string sid, string ownerSid, string objectType)
        {
            CNTs.Role role = null;
            SPS.Role r = new SPS.Role.RoleService(_userToken).GetRoleByObject(sid, ownerSid, (SPS.ObjectType)Enum.Parse(typeof(SPS.ObjectType), objectType));
            if (r == null)
                throw new Exception("Object not found");
            role = CNTs.Role.Converter.Import(r);
            return role;
        }

        // Kept out of the build: TestReport is called by nothing (no IRestService operation) and
        // needs an RTF report-template subsystem that exists nowhere in Obvetro.Workflow.AppService or MelreTix.Service.Contracts (RTF folder and
        // path members of Report50.Service and the Report contract, ReportOptions, Contract.File,
        // DoStringReplacement, GetFileSystemRelativePath, Utilities). Define RTF_REPORT_TEMPLATES to
        // compile it once that subsystem is written.
#if RTF_REPORT_TEMPLATES
        public CNTs.Report TestReport(CNTs.Report report)
        {
            SPS.Report50.Service reportServ = new Obvetro.Workflow.AppService.Report50.Service(_userToken);
            //RTF locations
            bool isLocationChanged = Utilities.Compare(reportServ.GetReportRTFFolder(), report.RTFFolder) == false;
            if (isLocationChanged == false)
                isLocationChanged = Utilities.Compare(reportServ.GetRTFPath(), report.RTFPath) == false;
            if (isLocationChanged == false)
                isLocationChanged = Utilities.Compare(reportServ.GetDataPath(), report.DataPath) == false;

            bool ignoreFileExistence = DoStringReplacement(report, isLocationChanged);

            string servPath = reportServ.GetReportRTFFolder();
            if (servPath.EndsWith("/"))
                servPath = servPath.Substring(0, servPath.Length - 1);
            if (servPath.StartsWith("/"))
                servPath = servPath.Substring(1);
            if (!String.IsNullOrEmpty(report.RTFFolder))
                report.RTFFolder = report.RTFFolder = servPath + "/" + report.RTFFolder;


            report.RTFFolder = GetFileSystemRelativePath(report.RTFFolder, true);
            report.RTFPath = GetFileSystemRelativePath(report.RTFPath, ignoreFileExistence);
            report.DataPath = GetFileSystemRelativePath(report.DataPath, ignoreFileExistence);


            bool bIsNewPath = reportServ.ReportRTF((((int)SPS.ReportOptions.GenerateOnline + (int)SPS.ReportOptions.ReceiveFileData)).ToString(), report.DataPath, report.RTFPath) == true;
            report.IsLocationChange = isLocationChanged;
            if (!string.IsNullOrEmpty(report.RTFFolder))
            {
                // must check if... report is new... or if RTF Folder was changed... should not push existing template back to default location
                if ((string.IsNullOrEmpty(report.SID) || Utilities.Compare(reportServ.GetDetail(report.SID).RTFFolder, report.RTFFolder) == false)
                        )
                {
                    if (report.Location == SPS.Report50.ReportLocation.Network)
                    {
                        //push to network location
                        ignoreFileExistence = true;
                    }
                    if (report.ObvetroType != SPS.Report50.ObvetroType.CoverPage)  //don't send report contents back for cover pages
                    {
                        report.RTFMainFile = (new CNTs.Contract.File()
                        {
                            Path = report.RTFFolder + "/" + System.IO.Path.GetFileName(report.RTFMainFileName),
                            FileName = report.RTFMainFileName,
                            IgnoreFileExistence = ignoreFileExistence
                        }).GetContent();
                        string[] subfiles = reportServ.GetRTFSubFiles(new string[] { report.RTFMainFileName });
                        if (subfiles != null && subfiles.Length == 1 && subfiles[0] == "TuneUP.js")
                            subfiles = null;
                        if (subfiles != null && subfiles.Length > 0)
                        {
                            report.RTFSubFiles = new DataTable();
                            report.RTFSubFiles.Columns.AddRange(new DataColumn[] { new DataColumn("name", typeof(String)), new DataColumn("size", typeof(int)), new DataColumn("size_formatted", typeof(String)), new DataColumn("created_at", typeof(DateTime)), new DataColumn("updated_at", typeof(DateTime)), new DataColumn("content") });
                            foreach (string f in subfiles)
                            {
                                CNTs.Contract.File file = new CNTs.Contract.File()
                                {
                                    Path = report.RTFFolder + "/" + f,
                                    FileName = f,
                                    IgnoreFileExistence = ignoreFileExistence
                                };
                                FileInfo fileDetails = new FileInfo(file.Path);
                                report.RTFSubFiles.Rows.Add(new object[] { file.FileName, fileDetails.Length, ReadableFileSize(fileDetails.Length), fileDetails.CreationTimeUtc, fileDetails.LastWriteTimeUtc, file.GetContent() });
                            }
                        }
                    }
                    else
                        report.RTFSubFiles = reportServ.ListRTFFolderSubFileDetailsWithContent(report.RTFFolder);
                }
            }
            return report;
        }
#endif


        public CNTs.ObjectArrayList RolePermissionsList(string page, string count, string sort, string dir, string filters)
        {
            SPS.BaseService.VerifySQLParams(sort, dir);

            SPS.Role.RoleService service = new SPS.Role.RoleService(_userToken);
            List<SPS.Filter> filtersList = CNTs.FilterService.Deserialize(filters);
            if (filtersList == null) filtersList = new List<SPS.Filter>();

            string sortParam = String.IsNullOrEmpty(sort) ? string.Empty : sort + " " + dir;

            int total = 0;

            DataTable list = service.RolePermissionsList(Int32.Parse(page), Int32.Parse(count), sortParam, filtersList, out total);

            List<object> results = new List<object>();

            object[][] objects_array = new object[list.Rows.Count][];

            int index = 0;
            Array enums = Enum.GetValues(typeof(CNTs.PermissionType));
            foreach (DataRow row in list.Rows)
            {
                string permissions = string.Empty;
                if (int.Parse(row["permissions"].ToString()) == 0)
                    permissions = "None";
                else
                {
                    StringBuilder strbuilder = new StringBuilder();
                    for (int i = 0; i < enums.Length; ++i)
                    {
                        CNTs.PermissionType p = (CNTs.PermissionType)Enum.Parse(typeof(CNTs.PermissionType), enums.GetValue(i).ToString());

                        if (((int)p & int.Parse(row["permissions"].ToString())) != 0)
                        {
                            strbuilder.Append(enums.GetValue(i).ToString() + ", ");
                        }
                    }

                    permissions = strbuilder.Remove(strbuilder.Length - 2, (strbuilder.Length - (strbuilder.Length - 2))).ToString();
                }
                SPS.BaseService bs = new SPS.BaseService();
                objects_array[index] = new object[]
				{
					   bs.ParseGuid(row["role_guid"]),
					   row["role_name"].ToString(),
					   row["object_type"].ToString(),
					   row["object_mode"].ToString(),
                       permissions,
                       row["scope_object"].ToString(),
                       bs.ParseGuid(row["scope_guid"]),
                       row["scope_name"].ToString(),
                       row["owner_type"].ToString(),
                       bs.ParseGuid(row["owner_guid"]),
                       row["owner_name"].ToString()
				};

                index++;
            }

            CNTs.ObjectArrayList sr = new Contracts.ObjectArrayList();
            sr.TotalItemCnt = total;
            sr.Items = objects_array;            
            return sr;
        }

        public CNTs.Role SaveRole(CNTs.Role role, string object_type)
        {
            SPS.Role.RoleService service = new SPS.Role.RoleService(_userToken);
            SPS.Role sps_obj = null;
            role.Token = _userToken;
            sps_obj = CNTs.Role.Converter.Export(role);
            if (String.IsNullOrEmpty(role.SID))
            {
                if (service.CheckPermissions((SPS.ObjectType)Enum.Parse(typeof(SPS.ObjectType), object_type), SPS.PermissionType.Edit))
                {

                    service.Insert(sps_obj);

                    SPS.ObjectType tp = (SPS.ObjectType)Enum.Parse(typeof(SPS.ObjectType), object_type);
                    SPS.UserPermission up = new SPS.UserPermission();
                    up.ObjectType = tp;
                    if (tp == SPS.ObjectType.Process || tp == SPS.ObjectType.Report || tp == SPS.ObjectType.Tab)
                    {
                        if (tp == SPS.ObjectType.Process)
                            up.Mode = SPS.PublishStatus.Any;
                        up.Permissions = (int)SPS.PermissionType.Run;
                    }
                    else
                    {
                        up.Mode = SPS.PublishStatus.NA;
                        up.Permissions = (int)SPS.PermissionType.ViewConfig;
                    }
                    up.RoleSID = sps_obj.SID;
                    service.InsertPermission(up);

                    sps_obj = service.GetRoleByObject(sps_obj.SID, sps_obj.OwnerSID, up.ObjectType);

                    role = CNTs.Role.Converter.Import(sps_obj);
                }
                else
                {
                    throw new Exception("Permission to insert denied");
                }
            }
            else
            {
                if (service.CheckPermissions((SPS.ObjectType)Enum.Parse(typeof(SPS.ObjectType), object_type), SPS.PermissionType.Edit))
                {

                    service.Update(sps_obj);

                    sps_obj = service.GetRoleByObject(sps_obj.SID, sps_obj.OwnerSID, (SPS.ObjectType)Enum.Parse(typeof(SPS.ObjectType), object_type));

                    role = CNTs.Role.Converter.Import(sps_obj);
                }
                else
                {
                    throw new Exception("Permission to update denied");
                }
            }

            return role;
        }

        public int DeleteRole(string sid)
        {
            object result = 0;
            SPS.Role.RoleService service = new SPS.Role.RoleService(_userToken);
            SPS.Role role = service.Select(sid)[0];
            if (!string.IsNullOrEmpty(role.SID))
            {
                if (service.CheckPermissions(SPS.ObjectType.Role, role.SID, SPS.PermissionType.Delete))
                {
                    result = service.Delete(role);
                }
                else
                    throw new Exception("Permission to delete denied");
            }
            if (result.GetType() == typeof(bool) && !((bool)result))
            {
                throw new Exception("This role cannot be deleted");
            }
            return int.Parse(result.ToString());
        }

        public int DeleteRoleCheckObjectType(string sid, string objectType)
        {
            object result = 0;
            SPS.Role.RoleService service = new SPS.Role.RoleService(_userToken);
            SPS.Role role = service.Select(sid)[0];
            if (!string.IsNullOrEmpty(role.SID))
            {
                if (service.CheckPermissions((SPS.ObjectType)Enum.Parse(typeof(SPS.ObjectType), objectType), SPS.PermissionType.Edit))
                {
                    result = service.Delete(role);
                }
                else
                    throw new Exception("Permission to delete denied");
            }
            if (result.GetType() == typeof(bool) && !((bool)result))
            {
                throw new Exception("This role cannot be deleted");
            }
            return int.Parse(result.ToString());
        }
        #endregion Roles

        #region Role memberships

        public CNTs.GroupMember.List RoleMembersByPage(string sid, string scope_object,string scope_sid,string category_sid, string start, string count, string sort, string dir, string filter)
        {
            SPS.BaseService.VerifySQLParams(sort, dir);

            SPS.Role.RoleService service = new SPS.Role.RoleService(_userToken);
            SPS.Role role = service.Select(sid)[0];

            int pageNumber = int.Parse(start) / int.Parse(count);

            int total = 0;

            List<CNTs.GroupMember> groupMember = new List<CNTs.GroupMember>(from member in service.MemberListByPage(sid, (SPS.ObjectType)Enum.Parse(typeof(SPS.ObjectType), scope_object), scope_sid, category_sid, pageNumber, int.Parse(count), sort, dir, filter, out total)
                                                                            select CNTs.GroupMember.Converter.Import(member)).ToList<CNTs.GroupMember>();
            CNTs.GroupMember.List sr = new MelreTix.Service.Contracts.GroupMember.List();

            if (role == null)
                throw new Exception("Member list not found");

            sr.Items = groupMember;
            sr.TotalItemCnt = total;
            
            return sr;
        }

        public CNTs.GroupMember.List RoleMembers(string role_sid ,string scope_object, string object_sid)
        {
            SPS.Role.RoleService service = new SPS.Role.RoleService(_userToken);
            SPS.Role role = service.Select(role_sid)[0];
            CNTs.GroupMember.List sr = new MelreTix.Service.Contracts.GroupMember.List();

            List<CNTs.GroupMember> groupMember = new List<CNTs.GroupMember>(from grp in service.MemberList(role_sid, (SPS.ObjectType)Enum.Parse(typeof(SPS.ObjectType), scope_object), object_sid) select CNTs.GroupMember.Converter.Import(grp));
                    
            if (role == null)
                throw new Exception("Member list not found");

            sr.Items = groupMember;
            return sr;
        }

        public CNTs.GroupMember.List AddRoleMembersCheckObjectType(IEnumerable<CNTs.GroupMember> members, string sid, string scope_object, string object_sid, string object_type)
        {
            SPS.Role.RoleService service = new SPS.Role.RoleService(_userToken);

            SPS.Role role = service.Select(sid)[0];
            SPS.ObjectType obj = (SPS.ObjectType)Enum.Parse(typeof(SPS.ObjectType), scope_object);
            try
            {
                List<SPS.GroupMember> members2 = members.Select(m => CNTs.GroupMember.Converter.Export(m)).ToList<SPS.GroupMember>();
                if (role == null)
                    throw new Exception("Member list not found");
                if (service.CheckPermissions((SPS.ObjectType)Enum.Parse(typeof(SPS.ObjectType), object_type), SPS.PermissionType.Edit) == false)
                    throw new Exception("You do not have permission to update this role");
                service.AddMembers(members2, sid, obj, object_sid);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return RoleMembers(sid, scope_object, object_sid);
        }

        public CNTs.GroupMember.List AddRoleMembers(IEnumerable<CNTs.GroupMember> members, string sid, string scope_object, string object_sid)
        {
            SPS.Role.RoleService service = new SPS.Role.RoleService(_userToken);

            SPS.Role role = service.Select(sid)[0];
            SPS.ObjectType obj = (SPS.ObjectType)Enum.Parse(typeof(SPS.ObjectType), scope_object);
            try
            {
                List<SPS.GroupMember> members2 = members.Select(m => CNTs.GroupMember.Converter.Export(m)).ToList<SPS.GroupMember>();
                if (role == null)
                    throw new Exception("Member list not found");
                if ((role.ObjectPermissions & (int)SPS.PermissionType.Edit) != (int)SPS.PermissionType.Edit)
                    throw new Exception("You do not have permission to update this role");
                service.AddMembers(members2, sid, obj, object_sid);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return RoleMembers(sid, scope_object, object_sid);
        }

        public CNTs.GroupMember.List RemoveRoleMembers(IEnumerable<CNTs.GroupMember> members, string sid, string scope_object, string object_sid)
        {
            SPS.Role.RoleService service = new SPS.Role.RoleService(_userToken);
            SPS.Role role = service.Select(sid)[0];
            List<SPS.GroupMember> members2 = members.Select(m => CNTs.GroupMember.Converter.Export(m)).ToList<SPS.GroupMember>();
            if (role == null)
                throw new Exception("Member list not found");
            if ((role.ObjectPermissions & (int)SPS.PermissionType.Edit) != (int)SPS.PermissionType.Edit)
                throw new Exception("You do not have permission to update this role");
            service.RemoveMembers(members2, sid, (SPS.ObjectType)Enum.Parse(typeof(SPS.ObjectType), scope_object), object_sid);
            return RoleMembers(sid, scope_object, object_sid);
        }

        public CNTs.GroupMember.List RemoveRoleMembersCheckObjectType(IEnumerable<CNTs.GroupMember> members, string sid, string scope_object, string object_sid, string object_type)
        {
            SPS.Role.RoleService service = new SPS.Role.RoleService(_userToken);
            SPS.Role role = service.Select(sid)[0];
            List<SPS.GroupMember> members2 = members.Select(m => CNTs.GroupMember.Converter.Export(m)).ToList<SPS.GroupMember>();
            if (role == null)
                throw new Exception("Member list not found");
            if (service.CheckPermissions((SPS.ObjectType)Enum.Parse(typeof(SPS.ObjectType), object_type), SPS.PermissionType.Edit) == false)
                throw new Exception("You do not have permission to update this role");
            service.RemoveMembers(members2, sid, (SPS.ObjectType)Enum.Parse(typeof(SPS.ObjectType), scope_object), object_sid);
            return RoleMembers(sid, scope_object, object_sid);
        }

        #endregion Role memberships

        #region Permissions

        public CNTs.UserPermission.List SaveUserPermissions(CNTs.UserPermission[] permissions)
        {
            SPS.Role.RoleService service = new SPS.Role.RoleService(_userToken);

            try
            {
                foreach (SPS.UserPermission permission in permissions.Select(p => CNTs.UserPermission.Converter.Export(p)).ToList<SPS.UserPermission>())
                {
                    service.UpdatePermission(permission);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            CNTs.UserPermission.List sr = new MelreTix.Service.Contracts.UserPermission.List() { Items = permissions.ToList<CNTs.UserPermission>() };
            sr.TotalItemCnt = permissions.Count();
            return sr;
        }

        private string ReadableFileSize(double size, int unit = 0)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
            while (size >= 1024)
            {
                size /= 1024;
                ++unit;
            }
            return Math.Abs(Math.Round(size, 1)) + "" + units[unit];
        }

        private List<SPS.SearchItem> FuzzySearch(string searchterm, List<SPS.SearchItem> sourceItems, int ldThreshold)
        {
            SPS.SearchItem[] itemStore = new Obvetro.Workflow.AppService.SearchItem[sourceItems.Count];
            sourceItems.CopyTo(itemStore);

            if (searchterm == null)
                searchterm = "";

            searchterm = searchterm.Replace("(", "").Replace(")", "").Replace("&", "");

            List<SPS.SearchItem> searchItem = sourceItems.ToList();

            string homeTerm;
            List<string> possibles;
            foreach (SPS.SearchItem si in searchItem)
            {
                si.LD = SPS.SearchUtils.LDByPhrase(searchterm, si.SourceText.Replace("(", "").Replace(")", "").Replace("&", ""), out homeTerm, out possibles);
                si.MatchedPhrase = homeTerm;
                si.PossibleMatches = possibles.ToArray();

            }
            double dDivisor = searchterm.Length > 0 ? searchterm.Length : 1000;

            searchItem = searchItem.Where(s => s.LD <= ldThreshold && (s.LD / dDivisor) <= .5).OrderByDescending(s => s.LD).ToList();

            return searchItem;

        }


        public CNTs.SearchItem.List SearchProcessesPost(IEnumerable<Object[]> postSearchData)
        {
            Obvetro.ObjConversionService.CollectionConverter converter = new Obvetro.ObjConversionService.CollectionConverter();
            Dictionary<string, object> params_dict = converter.ConvertArrayToDictionary(postSearchData);

            string sStart, sLimit, sSearchterm, sLDThreshold, sStatKeys, sPermissionType, platform;

            sStart = params_dict["start"].ToString();
            sLimit = params_dict["limit"].ToString();
            sSearchterm = params_dict["search"] as string;
            sLDThreshold = params_dict["threshold"] as string;
            sStatKeys = params_dict["statkeys"] as string;
            sPermissionType = params_dict["permissionType"] as string;
            platform = params_dict.ContainsKey("platform") ? params_dict["platform"] as string : null;

            return SearchProcesses(sStart, sLimit, sSearchterm, sLDThreshold, sStatKeys, sPermissionType, platform);
        }
        public CNTs.SearchItem.List SearchProcesses(string start, string limit, string searchterm, string ldThreshold, string statkeys, string permissionType)
        {
            return SearchProcesses(start, limit, searchterm, ldThreshold, statkeys, permissionType, null);
        }

        #endregion Permissions
    }
}
