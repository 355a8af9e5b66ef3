/*
 * Gives central-server services a shared base that works under the central security token and
 * keeps each caller's anonymous ID registered. Building a CentralService with an AnonID checks the
 * CentralAnonID table for that ID and inserts it if it is missing. The insert in turn checks
 * CentralCustomer for the ID's customer and inserts that row if it is absent too. Each check or
 * insert builds its own QueryGenerator from the inherited _token, so the only state the methods
 * share is _token and _anonID.
 */
namespace Obvetro.Workflow.AppService.Central
{
    using System;
    using System.Collections.Generic;
    using System.Web;
    using Obvetro.Workflow.AppService;
    using static Obvetro.Workflow.AppService.Token;

    #region Central Service

    /// <summary>
    /// Base for the central help and notification services; subclasses inherit the token-bound
    /// query setup and the anon-ID bootstrap in the AnonID constructor.
    /// </summary>
    public class CentralService : Obvetro.Workflow.AppService.BaseService
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used; the create methods skip all work
        /// in that case.
        /// </summary>
        protected readonly AnonID _anonID;

        /// <summary>
        /// Hands the central token to BaseService; every QueryGenerator below is built from the
        /// inherited _token this sets.
        /// </summary>
        public CentralService() : base(Obvetro.Workflow.AppService.Token.SecurityService.CentralToken())
        {
        }

        /// <summary>
        /// Chains to this() first so _token exists before the existence check runs queries with it.
        /// </summary>
        public CentralService(AnonID anonID) : this()
        {
            _anonID = anonID;
            // we create customer and anon
            if (!AnonIdExists())
            {
                // Registers the ID, and its customer if needed, during construction, so a new
                // service instance always leaves a CentralAnonID row behind.
                CreateAnonID();
            }
        }

        /// <summary>
        /// Runs a COUNT(*) over CentralAnonID and reports true when the scalar result converts to a
        /// number above zero.
        /// </summary>
        public bool AnonIdExists()
        {
            var qg = new QueryGenerator(_token, true);
            var filters = new List<Filter>();
            // Matches the ANON_GUID column as a Guid against the anon ID's SID.
            filters.Add(new Filter() { Field = "ANON_GUID", Data = new FilterData() { Type = "Guid", Comparison = "eq", Value = _anonID.SID } });
            qg.CreateCountStatement("CentralAnonID", "*", filters, false, true);

            // Example: a scalar of 1 gives true and 0 gives false; Convert.ToInt32 turns a null
            // scalar into 0, which also gives false.
            if (Convert.ToInt32(qg.ExecuteQuery(QueryReturnType.Scalar)) > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same count pattern as AnonIdExists, but against CentralCustomer with a string match on
        /// CUSTOMER_ID.
        /// </summary>
        public bool CustomerExists()
        {
            var qg = new QueryGenerator(_token, true);
            var filters = new List<Filter>();
            filters.Add(new Filter() { Field = "CUSTOMER_ID", Data = new FilterData() { Type = "String", Comparison = "eq", Value = _anonID.CustomerID } });
            qg.CreateCountStatement("CentralCustomer", "*", filters, false, true);

            if (Convert.ToInt32(qg.ExecuteQuery(QueryReturnType.Scalar)) > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Inserts the anon ID row first and then makes sure its customer exists, so the customer
        /// check always follows the anon-ID insert.
        /// </summary>
        public void CreateAnonID()
        {
            if (_anonID != null)
            {
                var qg = new QueryGenerator(_token, true);
                // Column names and values are passed as alternating pairs: SID, then CustomerID.
                qg.CreateInsertStatement("CentralAnonID", "SID", _anonID.SID, "CustomerID", _anonID.CustomerID);
                qg.ExecuteQuery(QueryReturnType.NonQuery);
                
                // Only creates the customer when no CentralCustomer row has this CustomerID, so
                // two anon IDs sharing a customer produce one customer row.
                if (!CustomerExists())
                {
                    CreateCustomer();
                }
            }
        }

        /// <summary>
        /// Builds a Customer only to get a SID for the new row; the CustomerID comes from the anon
        /// ID.
        /// </summary>
        public void CreateCustomer()
        {
            if (_anonID != null)
            {
                var c = new Customer() { CustomerID = _anonID.CustomerID };
                var qg = new QueryGenerator(_token, true);
                // The SID column takes whatever SID the new Customer carries from BaseObject; Name
                // is not written.
                qg.CreateInsertStatement("CentralCustomer", "SID", c.SID, "CustomerID", c.CustomerID);
                qg.ExecuteQuery(QueryReturnType.NonQuery);
            }
        }
    }

    #endregion

    /// <summary>
    /// Data-contract shape for a central customer: its external CustomerID and a display Name, plus
    /// what BaseObject supplies.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class Customer : BaseObject
    {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CustomerID { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name { get; set; }

        public Customer()
        {

        }
    }
}
