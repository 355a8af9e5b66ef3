/*
 * Holds the central notification service and the identity types that central services take.
 * PushNotificationService only forwards its AnonID to CentralService, so creating one runs the
 * anon-ID existence check and insert. AnonID pairs a BaseObject SID with a CustomerID, and that
 * SID is the value the central tables store for the anonymous caller. CentralProfile extends
 * AnonID with the contact and status fields of a support user.
 */
namespace Obvetro.Workflow.AppService.Central
{
    using System.Linq;
    using System.Net.Cache;
    using System.Web;
    using System.Security.Cryptography.X509Certificates;
    using Obvetro.ObjConversionService;
    using Obvetro.DataService;
    using Obvetro.Common;

    #region Push Notification Service
    
    /// <summary>
    /// Adds no members; constructing it is what registers the anon ID and its customer.
    /// </summary>
    public class PushNotificationService : CentralService
    {
        public PushNotificationService(AnonID aid) : base(aid)
        {
        }
    }
    #endregion

    
    /// <summary>
    /// The SID inherited from BaseObject is what CentralService stores as the anon identifier;
    /// CustomerID links it to a CentralCustomer row.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class AnonID : BaseObject
    {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CustomerID { get; set; }

        public AnonID()
        {

        }
    }

    #region CentralSupportUserProfile

    // Profile containing information to support users from our central server.
    
    [System.Runtime.Serialization.DataContractAttribute()]
    public class CentralProfile : AnonID
    {
        /// <summary>
        /// SID of the support user this profile belongs to, kept apart from the anon SID inherited
        /// from AnonID.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SupportUserSID { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ScreenName { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Email { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MobilePhone { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Status { get; set; }

        public CentralProfile()
        {

        }
    }

    #endregion
}
