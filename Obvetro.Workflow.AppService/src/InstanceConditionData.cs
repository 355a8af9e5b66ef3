/*
 * Represents one INSTANCE_CONDITION_RESULTS row: the true/false outcome recorded for a condition
 * on a transition of an instance task, identified by the SID it inherits. The nested service loads
 * the non-deleted rows for one instance task into an InstanceConditionDataList, mapping each row
 * through GetInstanceConditionDataFromDataRow. It also inserts a whole list while reusing a single
 * parameter set. Both methods log database errors through LogError instead of throwing them, so
 * callers always get a list back.
 */
using System;
using System.Data;
using System.Data.OleDb;

namespace Obvetro.Workflow.AppService
{
    //This class corresponds to INSTANCE_CONDITION_RESULTS
	public class InstanceConditionData : BaseObject 
	{ 
        #region Public Properties


        /// <summary>
        /// Defaults to false and round-trips through PTTC_EVAL as the text form of the boolean.
        /// </summary>
        private bool _result;
        /// <summary>
        /// The IDs are kept as strings and bound to Guid-typed parameters when saved.
        /// </summary>
        private string _itask_sid;
        private string _condition_sid;
        private string _transition_sid;


        public string InstanceTaskSID
        {
            get { return _itask_sid; }
            set { _itask_sid = value; }
        }

        public string ConditionSID
        {
            get { return _condition_sid; }
            set { _condition_sid = value; }
        } 

        public string TransitionSID
        {
            get { return _transition_sid; }
            set { _transition_sid = value; }
        }

        public bool Result
        {
            get { return _result; }
            set { _result = value; }
        }

        #endregion
        #region Constructors

        public InstanceConditionData(){}

        #endregion

        #region Services / database methods

        public class InstanceConditionDataService : BaseService
        {
            #region Constructors

            public InstanceConditionDataService( Token t ): base( t) {}
            #endregion          

            #region Public Methods

            /// <summary>
            /// Rows are mapped in the order the query returns them, and rows carrying a
            /// DELETED_DATE are excluded.
            /// </summary>
            public InstanceConditionDataList List(string itask_sid)
            {
                InstanceConditionDataList instanceconditondatalist = new InstanceConditionDataList();

                DataService ds = new DataService(_token);

                string sql = @"SELECT ICR_GUID, ITASK_GUID, TRANSITION_GUID, PTTC_GUID, PTTC_EVAL, 
                                CREATED_DATE, CREATED_BY
                                FROM INSTANCE_CONDITION_RESULTS
                              WHERE ITASK_GUID = @itask_guid AND DELETED_DATE IS NULL 
                                ORDER BY ITASK_RECIPIENT_GUID, CREATED_DATE";

                // The string ID is bound as a Guid parameter rather than concatenated into the
                // SQL.
                ds.Provider.AddParameter("@itask_guid", DbType.Guid, itask_sid);

                // A failure in the query or in mapping any row ends the loop; rows already added
                // stay in the list.
                try
                {
                    foreach (DataRow r in ds.Provider.DataTable(sql).Rows)
                    {
                        InstanceConditionData instanceconditondata = GetInstanceConditionDataFromDataRow(r);                        
                        instanceconditondatalist.Add(instanceconditondata);
                    }
                }
                catch (Exception e)
                {
                    LogError(e, sql);
                }

                // Never null: after an error this is whatever was collected before it, possibly
                // empty.
                return instanceconditondatalist;
            }

            /// <summary>
            /// Inserts one row per item, each in its own try block, so a failing item is logged and
            /// the remaining items are still attempted.
            /// </summary>
            public InstanceConditionDataList Save(InstanceConditionDataList instanceconditondatalist)
            {              
                DataService ds = new DataService(_token);
                // Turned off because the same parameter collection is reused by every
                // ExecuteNonQuery in the loop below.
                ds.Provider.DisposeParameters = false;

                string sql = @"INSERT INTO INSTANCE_CONDITION_RESULTS
                              (ICR_GUID, ITASK_GUID, TRANSITION_GUID, PTTC_GUID, PTTC_EVAL, CREATED_DATE, CREATED_BY)
                               VALUES
                              (@icr_guid, @itask_guid, @transition_guid, @condition_guid,@result, @created_date, @created_by)"; 

                // The five value parameters are added with null placeholders and filled by
                // position inside the loop, so indexes 0–4 must match the order of these calls.
                ds.Provider.AddParameter("@icr_guid", DbType.Guid, null);
                ds.Provider.AddParameter("@itask_guid", DbType.Guid, null);
                ds.Provider.AddParameter("@transition_guid", DbType.Guid, null);
                ds.Provider.AddParameter("@condition_guid", DbType.Guid, null);
                ds.Provider.AddParameter("@result", DbType.String, null);
                // The time and user are set once for the whole call, so every row inserted by one
                // Save shares the same CREATED_DATE and CREATED_BY.
                ds.Provider.AddParameter("@created_date", DbType.String, DateTime.UtcNow);
                ds.Provider.AddParameter("@created_by", DbType.Guid, _token.UserID);

                foreach (InstanceConditionData instanceconditondata in instanceconditondatalist)
                {
                    try
                    {
                        ((IDbDataParameter)ds.Provider.Parameters[0]).Value = instanceconditondata.SID;
                        ((IDbDataParameter)ds.Provider.Parameters[1]).Value = instanceconditondata.InstanceTaskSID;
                        ((IDbDataParameter)ds.Provider.Parameters[2]).Value = instanceconditondata.TransitionSID;
                        ((IDbDataParameter)ds.Provider.Parameters[3]).Value = instanceconditondata.ConditionSID;
                        ((IDbDataParameter)ds.Provider.Parameters[4]).Value = instanceconditondata.Result.ToString();
                        
                        ds.Provider.ExecuteNonQuery(sql);

                    }
                    catch (Exception e)
                    {
                        LogError(e, sql);
                    }

                }

      
                // Returns the same list object it was given, unchanged, whether or not each insert
                // succeeded.
                return instanceconditondatalist;
            }         
            #endregion

            #region Private Methods


            /// <summary>
            /// SID, transition, task and condition IDs come from their GUID columns through
            /// ParseGuid.
            /// </summary>
            private InstanceConditionData GetInstanceConditionDataFromDataRow(DataRow r)
            {
                InstanceConditionData instanceconditondata = new InstanceConditionData();

                instanceconditondata.SID = ParseGuid(r["ICR_GUID"]);
                instanceconditondata.TransitionSID = ParseGuid(r["TRANSITION_GUID"]);
                instanceconditondata.InstanceTaskSID = ParseGuid(r["ITASK_GUID"]);
                instanceconditondata.ConditionSID = ParseGuid(r["PTTC_GUID"]);
                // Example: a stored "True" becomes "true" and converts to true; any text other
                // than a boolean throws, which List catches, ending its read.
                instanceconditondata.Result = Convert.ToBoolean(r["PTTC_EVAL"].ToString().ToLower());

                return instanceconditondata;
            }

            #endregion
        }


        #endregion

	}
}
