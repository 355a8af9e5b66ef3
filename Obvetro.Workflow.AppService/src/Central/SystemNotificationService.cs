/*
 * Notification service with no members of its own; construction runs the CentralService anon-ID
 * registration for the given AnonID.
 */
namespace Obvetro.Workflow.AppService.Central
{
    using System.Web;
    using System.Security.Cryptography.X509Certificates;
    using Obvetro.ObjConversionService;
    using Obvetro.DataService;
    using Obvetro.Common;

    #region System Notification Service

    public class SystemNotificationService : CentralService
    {
        public SystemNotificationService(AnonID aid) : base(aid)
        {
        }
    }
    #endregion
}
