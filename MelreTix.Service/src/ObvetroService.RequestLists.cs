using MelreTix.Service.Contracts;
using Obvetro.Workflow.AppService;
using static Obvetro.Workflow.AppService.Contact;
using static Obvetro.Workflow.AppService.Instance;
using static Obvetro.Workflow.AppService.InstanceTask;
using System;
using System.Collections.Generic;
using System.Linq;
using Instance = MelreTix.Service.Contracts.Instance;
using ObjectType = Obvetro.Workflow.AppService.ObjectType;
using InstanceState = Obvetro.Workflow.AppService.InstanceState;

namespace MelreTix.Service
{
    public partial class ObvetroService
    {
        /// <summary>
        /// InstancesByPermission(): lists instances for the specified permission type for those instances that the current user has permission to see
        /// filters can be applied onto the instances
        /// </summary>
        /// <param name="start"></param>
        /// <param name="count"></param>
        /// <param name="sort"></param>
        /// <param name="dir"></param>
        /// <param name="permissiontype"></param>
        /// <param name="filters">filter list to refine the list</param>
        /// <returns>Instance List </returns>
        public Instance.List InstancesByPermission(string start, string count, string sort, string dir, string permissiontype, string filters)
        {
            Instance.List list = new Instance.List();
            List<Filter> filterlist = MelreTix.Service.Contracts.FilterService.Deserialize(filters);
            if (filterlist == null) filterlist = new List<Filter>();

            bool haspermissions = false;
            filterlist = Obvetro.Workflow.AppService.FilterService.AddUserPermissionFilters(this._userToken, filterlist, ObjectType.Instance, (Obvetro.Workflow.AppService.PermissionType)Enum.Parse(typeof(Obvetro.Workflow.AppService.PermissionType), permissiontype, true), ref haspermissions);

            if (haspermissions)
            {
                list = this.InstancesFiltered(start, count, sort, dir, filterlist);
            }
            else
            {
                list.Items = new List<Instance>();
                list.TotalItemCnt = 0;
            }
            return list;
        }

        /// <summary>
        /// GetReqInfo(): retrieves request info for the builder task queue
        /// </summary>
        /// <param name="process_sid">sid for the process the request is based on</param>
        /// <param name="request_sid">sid for the request</param>
        /// <param name="client_sid">sid for the client of the request</param>
        /// <param name="request_name">name of the request</param>
        /// <returns>object containing a request info</returns>
        public object[][] GetReqInfo(string process_sid, string request_sid, string client_sid, string request_name)
        {
            Obvetro.Workflow.AppService.Instance req = null;
            InstanceService service = new Obvetro.Workflow.AppService.Instance.InstanceService(this._userToken);
            if (!String.IsNullOrEmpty(request_sid))
            {
                req = service.Select(request_sid);
            }

            Obvetro.Workflow.AppService.Contact req_s = null;
            Obvetro.Workflow.AppService.Contact req_t = null;
            Obvetro.Workflow.AppService.Process process = null;
            ContactService csvc = new ContactService(this._userToken);

            if (req == null)
            {
                req = new Obvetro.Workflow.AppService.Instance();
                req_s = ((Obvetro.Workflow.AppService.Contact)csvc.SelectDetail(this._userToken.UserID)[0]);
                if (String.IsNullOrEmpty(client_sid))
                {
                    req_t = req_s;
                }
                else
                {
                    req_t = ((Obvetro.Workflow.AppService.Contact)csvc.SelectDetail(client_sid)[0]);
                }
                req.Requester = (ContactProfile)req_s;
                req.Client = (ContactProfile)req_t;
            }

            if (!String.IsNullOrEmpty(process_sid))
            {
                process = (new Obvetro.Workflow.AppService.Process.ProcessService(this._userToken)).ListCachedProcesses().Where(p => p.SID.Equals(process_sid, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            }

            Object[][] retval = {
            new Object[] {"REQ_ID", (req == null) ? String.Empty : req.ID.ToString()},
            new Object[] {"REQ_TYPE_ID", (process == null) ? String.Empty : process.ID.ToString()},
            new Object[] {"PROCESS_ID", (process == null) ? String.Empty : process.ID.ToString()},
            new Object[] {"REQ_TYPE", (process == null) ? String.Empty : process.Name},
            new Object[] {"DATE_SUBMITTED", req.StartDateF},
            new Object[] {"STATUS", req.LastMilestone},
            new Object[] {"STATUS_DATE", req.LastMilestoneDateF},
            new Object[] {"REQUESTER_ID", req.Requester.ID.ToString()},
            new Object[] {"REQUESTER_NT_ID", req.Requester.NetworkID},
            new Object[] {"REQUESTER_FIRST_NAME", req.Requester.NameFirst},
            new Object[] {"REQUESTER_LAST_NAME", req.Requester.NameLast},
            new Object[] {"REQUESTER_EMAIL", req.Requester.Email},
            new Object[] {"REQUESTER_PHONE", req.Requester.Phone},
            new Object[] {"REQUESTER_LOCATION", req.Requester.Location},
            new Object[] {"REQUESTER_ADDRESS1", req.Requester.AddressLine1},
            new Object[] {"REQUESTER_ADDRESS2", req.Requester.AddressLine2},
            new Object[] {"REQUESTER_CITY", req.Requester.City},
            new Object[] {"REQUESTER_STATE", req.Requester.State},
            new Object[] {"REQUESTER_ZIP", req.Requester.Postal},
            new Object[] {"REQUESTER_COUNTRY", req.Requester.Country},
            new Object[] {"REQUESTER_TITLE", req.Requester.Title},
            new Object[] {"REQUESTER_DEPARTMENT", req.Requester.Department},
            new Object[] {"REQUESTER_COST_CENTER", req.Requester.CostCenter},
            new Object[] {"REQUESTER_DIVISION", req.Requester.Division},
            new Object[] {"REQUESTER_REPORTS_TO_ID", req.Requester.ManagerID.ToString()},
            new Object[] {"REQUESTER_REPORTS_TO_NAME", req.Requester.ManagerName},
            new Object[] {"REQUESTER_C_FIELD_1", req.Requester.Custom1},
            new Object[] {"REQUESTER_C_FIELD_2", req.Requester.Custom2},
            new Object[] {"CLIENT_ID", req.Client.ID.ToString()},
            new Object[] {"CLIENT_NT_ID", req.Client.NetworkID},
            new Object[] {"CLIENT_FIRST_NAME", req.Client.NameFirst},
            new Object[] {"CLIENT_LAST_NAME", req.Client.NameLast},
            new Object[] {"CLIENT_EMAIL", req.Client.Email},
            new Object[] {"CLIENT_PHONE", req.Client.Phone},
            new Object[] {"CLIENT_LOCATION", req.Client.Location},
            new Object[] {"CLIENT_ADDRESS1", req.Client.AddressLine1},
            new Object[] {"CLIENT_ADDRESS2", req.Client.AddressLine2},
            new Object[] {"CLIENT_CITY", req.Client.City},
            new Object[] {"CLIENT_STATE", req.Client.State},
            new Object[] {"CLIENT_ZIP", req.Client.Postal},
            new Object[] {"CLIENT_COUNTRY", req.Client.Country},
            new Object[] {"CLIENT_TITLE", req.Client.Title},
            new Object[] {"CLIENT_DEPARTMENT", req.Client.Department},
            new Object[] {"CLIENT_COST_CENTER", req.Client.CostCenter},
            new Object[] {"CLIENT_DIVISION", req.Client.Division},
            new Object[] {"CLIENT_REPORTS_TO_ID", req.Client.ManagerID.ToString()},
            new Object[] {"CLIENT_REPORTS_TO_NAME", req.Client.ManagerName},
            new Object[] {"CLIENT_C_FIELD_1", req.Client.Custom1},
            new Object[] {"CLIENT_C_FIELD_2", req.Client.Custom2}
            };

            return retval;
        }

        /// <summary>
        /// Cancel a request
        /// </summary>
        /// <param name="request_sid"></param>
        /// <returns>True if successful, false if not</returns>
        public bool CancelRequest(string request_sid)
        {
            InstanceService service = new InstanceService(this._userToken);
            Obvetro.Workflow.AppService.Instance request = service.Select(request_sid);
            if (request == null) return false;

            InstanceTaskService task_service = new InstanceTaskService(this._userToken);
            request.EndDate = DateTime.UtcNow;
            request.State = InstanceState.Cancelled;
            request.LastMilestone = "Cancelled By " + (request.Requester.SID == this._userToken.UserID ? "Requester" : "Client");
            request.LastMilestoneDate = DateTime.UtcNow;

            service.UpdateMilestone(request.SID, request.LastMilestone);
            service.Update(request);
            service.CancelAllOutstandingTasks(task_service.SelectOpen(request.SID));

            return true;
        }

        /// <summary>
        /// Gets the pending instances.
        /// </summary>
        /// <param name="instance_sid">The instance_sid.</param>
        /// <returns></returns>
        public Instance.List PendingRequests(string instance_sid)
        {
            InstanceService service = new InstanceService(this._userToken);
            List<Obvetro.Workflow.AppService.Instance> list = service.GetPendingInstances(instance_sid);
            
            if (list == null || list.Count < 1) return null;

            var i_list = new List<Instance>(list.Select(i => Instance.Converter.Import(i)));
            var ret_list = new Instance.List();
        
            ret_list.TotalItemCnt = list.Count;
            ret_list.Items = i_list;

            return ret_list;
        }

        /// <summary>
        /// List all instances with filtering - no security checks are done on the permissions
        /// </summary>
        /// <param name="start">Where to start the listing</param>
        /// <param name="count">How many after the start to list</param>
        /// <param name="sort">What to sort by or order by</param>
        /// <param name="dir">Ascending or descending</param>
        /// <param name="filters">A string representation of a group of ExtJS grid filters.</param>
        /// <returns></returns>
        public Instance.List AllInstances(string start, string count, string sort, string dir, string filters)
        {
            return this.InstancesFiltered(start, count, sort, dir, MelreTix.Service.Contracts.FilterService.Deserialize(filters) ?? new List<Filter>());
        }

        /// <summary>
        /// List all instances that the user has started or is referenced to in the instance table with filtering
        /// Referenced in this sense is the top instance on the tree of the instance tasks.  This instance is created with
        /// our builder processes and all subprocesses are attatched to this instance. If the user is the requester for any
        /// subprocess in the list, then this instance will appear in the returned list
        /// </summary>
        /// <param name="start">Where to start the listing</param>
        /// <param name="count">How many after the start to list</param>
        /// <param name="sort">What to sort by or order by</param>
        /// <param name="dir">Ascending or descending</param>
        /// <param name="filters">A string representation of a group of ExtJS grid filters.</param>
        /// <returns></returns>
        public Instance.List UserInstances(string start, string count, string sort, string dir, string filters)
        {
            return this.UserInstancesFiltered(start, count, sort, dir, MelreTix.Service.Contracts.FilterService.Deserialize(filters));
        }

        /// <summary>
        /// Lists the user instances completed.
        /// </summary>
        /// <param name="start">The start.</param>
        /// <param name="count">The count.</param>
        /// <param name="sort">The sort.</param>
        /// <param name="dir">The dir.</param>
        /// <returns></returns>
        public Instance.List UserInstancesCompleted(string start, string count, string sort, string dir, string filters)
        {
            List<Filter> filterlist = MelreTix.Service.Contracts.FilterService.Deserialize(filters);
            if (filterlist == null) filterlist = new List<Filter>();

            Filter f = new Filter();
            f.Field = "EndDate";
            f.Data = new FilterData();
            f.Data.Type = "date";
            f.Data.Comparison = "not null";
            filterlist.Add(f);

            return this.UserInstancesFiltered(start, count, sort, dir, filterlist);
        }

        /// <summary>
        /// Lists the user instances in progress.
        /// </summary>
        /// <param name="start">The start.</param>
        /// <param name="count">The count.</param>
        /// <param name="sort">The sort.</param>
        /// <param name="dir">The dir.</param>
        /// <returns></returns>
        public Instance.List UserInstancesInProgress(string start, string count, string sort, string dir, string filters)
        {
            List<Filter> filterlist = MelreTix.Service.Contracts.FilterService.Deserialize(filters);
            if (filterlist == null) filterlist = new List<Filter>();

            Filter f = new Filter();
            f.Field = "EndDate";
            f.Data = new FilterData();
            f.Data.Type = "date";
            f.Data.Comparison = "null";
            filterlist.Add(f);

            return this.UserInstancesFiltered(start, count, sort, dir, filterlist);
        }

        /// <summary>
        /// Returns the requests for the given data object type and data object id
        /// </summary>
        /// <param name="data_obj_type_sid"></param>
        /// <param name="data_obj_id"></param>
        /// <param name="status"></param>
        /// <param name="start"></param>
        /// <param name="count"></param>
        /// <param name="sort"></param>
        /// <param name="dir"></param>
        /// <param name="filters"></param>
        /// <param name="total"></param>
        /// <returns>Container</returns>
        public Obvetro.Workflow.AppService.DataItemsContainer GetDataObjectsRequestsArray(string data_obj_type_sid, string data_obj_id, string status, string start, string count, string sort, string dir, string filters, string total)
        {
            return this.GetRequestsArray(status, start, count, sort, dir, filters, total, data_obj_type_sid, data_obj_id);
        }

        /// <summary>
        /// GetRequestsArray() returns an array object of requests
        /// </summary>
        /// <param name="start"></param>
        /// <param name="count"></param>
        /// <param name="sort"></param>
        /// <param name="dir"></param>
        /// <param name="filters"></param>
        /// <param name="total"></param>
        /// <returns>Container</returns>
        public Obvetro.Workflow.AppService.DataItemsContainer GetRequestsArray(string status, string start, string count, string sort, string dir, string filters, string total)
        {
            return this.GetRequestsArray(status, start, count, sort, dir, filters, total, null, null);
        }

        /// <summary>
        /// One page of the instances that the filters select, as contracts; built like
        /// UserTasksFiltered. start is a row offset, rounded down to a page of count rows.
        /// </summary>
        private Instance.List InstancesFiltered(string start, string count, string sort, string dir, List<Filter> filterList)
        {
            return InstancesFiltered(start, count, sort, dir, filterList, false);
        }

        /// <summary>
        /// As InstancesFiltered, limited to the instances the current user requested or is the
        /// client of.
        /// </summary>
        private Instance.List UserInstancesFiltered(string start, string count, string sort, string dir, List<Filter> filterList)
        {
            return InstancesFiltered(start, count, sort, dir, filterList, true);
        }

        private Instance.List InstancesFiltered(string start, string count, string sort, string dir, List<Filter> filterList, bool userInstances)
        {
            // Sort and direction are joined as raw text into the order-by clause.
            BaseService.VerifySQLParams(sort, dir);

            InstanceService iserv = new InstanceService(_userToken);
            int page = System.Convert.ToInt32(int.Parse(start) / int.Parse(count));
            string orderby = string.IsNullOrEmpty(sort) ? string.Empty : (sort + " " + dir);

            GenericListContainer found = userInstances
                ? iserv.UserInstanceList(page, int.Parse(count), orderby, filterList)
                : iserv.InstanceList(page, int.Parse(count), orderby, filterList);

            List<Instance> items = ((IEnumerable<Obvetro.Workflow.AppService.Instance>)found.Items).Select(i => Instance.Converter.Import(i)).ToList();
            return new Instance.List() { TotalItemCnt = found.TotalItemCnt, Items = items };
        }
    }
}
