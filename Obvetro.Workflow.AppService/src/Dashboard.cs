/*
 * Holds a set of dashboard search values and has no logic of its own: a DashBoardSearchType, five
 * text values (instance, task, request type, request status and task name) and minimum/maximum
 * pairs of submitted, assigned and due dates. Every string starts as empty rather than null, and
 * every date starts at DateTime.MinValue. A value that was never set can therefore be detected by
 * comparing it with those defaults. The nested DashboardService only passes its Token on to
 * BaseService.
 */
using System;

namespace Obvetro.Workflow.AppService
{
    public class Dashboard : BaseObject
    {
        #region "SearchType"

        /// <summary>
        /// Not initialised, so it holds the enum's zero value until SearchType is assigned.
        /// </summary>
        DashBoardSearchType _searchtype;

        public DashBoardSearchType SearchType
        {
            get { return _searchtype; }
            set { _searchtype = value; }
        }

        #endregion

        #region "InstanceID"

        /// <summary>
        /// Starts as string.Empty, so an unset ID reads as empty, never null; the same holds for
        /// every string field below.
        /// </summary>
        string _instance_id = string.Empty;
        public string InstanceID
        {
            get { return _instance_id; }
            set { _instance_id = value; }
        }

        #endregion

        #region "TaskID"

        string _taskid = string.Empty;
        public string TaskID
        {
            get { return _taskid; }
            set { _taskid = value; }
        }

        #endregion

        #region "RequestType"

        string _requesttype = string.Empty;
        public string RequestType
        {
            get { return _requesttype; }
            set { _requesttype = value; }
        }

        #endregion

        #region "RequestStatus"

        string _requeststatus = string.Empty;
        public string RequestStatus
        {
            get { return _requeststatus; }
            set { _requeststatus = value; }
        }
        #endregion

        #region "TaskName"
        string _taskname = string.Empty;
        public string TaskName
        {
            get { return _taskname; }
            set { _taskname = value; }
        }
        #endregion

        #region "SubmittedMinDate"
        /// <summary>
        /// Each date bound starts at DateTime.MinValue, so an untouched range has both its minimum
        /// and maximum equal to MinValue.
        /// </summary>
        DateTime _submitted_min = DateTime.MinValue;

        public DateTime SubmittedMinDate
        {
            get { return _submitted_min; }
            set { _submitted_min = value; }
        }
        #endregion

        #region "SubmittedMaxDate"
        /// <summary>
        /// The upper bound defaults to MinValue as well, not MaxValue, so an unset maximum compares
        /// lower than any real date.
        /// </summary>
        DateTime _submitted_max = DateTime.MinValue;

        public DateTime SubmittedMaxDate
        {
            get { return _submitted_max; }
            set { _submitted_max = value; }
        }
        #endregion

        #region "AssignedMinDate"
        DateTime _assigned_min = DateTime.MinValue;

        public DateTime AssignedMinDate
        {
            get { return _assigned_min; }
            set { _assigned_min = value; }
        }
        #endregion

        #region "AssignedMaxDate"
        DateTime _assigned_max = DateTime.MinValue;

        public DateTime AssignedMaxDate
        {
            get { return _assigned_max; }
            set { _assigned_max = value; }
        }
        #endregion

        #region "DueMinDate"

        DateTime _due_min = DateTime.MinValue;

        public DateTime DueMinDate
        {
            get { return _due_min; }
            set { _due_min = value; }
        }

        #endregion
         
        #region DueMaxDate
        DateTime _due_max = DateTime.MinValue;

        public DateTime DueMaxDate
        {
            get { return _due_max; }
            set { _due_max = value; }
        }
        #endregion

        /// <summary>
        /// Declares nothing beyond a constructor that hands the token to BaseService; being nested,
        /// it is referred to as Dashboard.DashboardService.
        /// </summary>
        public class DashboardService : BaseService
        {
            public DashboardService(Token token) :base(token)
            {            
            }
        }
    }
}
