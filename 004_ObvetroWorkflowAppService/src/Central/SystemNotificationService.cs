namespace Obvetro.Workflow.AppService.Central
{
    using System.Web;
    using System.Security.Cryptography.X509Certificates;
    using Obvetro.Workflow.ObjConversionService;
    using Obvetro.DataService;
    using Obvetro.Common;
    using Obvetro.Workflow.AppService.Security;

    #region System Notification Service

    /// <summary>
    /// Constructing this also ensures the anonymous ID and customer exist.
    /// </summary>
    public class SystemNotificationService : CentralService
    {
        public SystemNotificationService(AnonID aid) : base(aid)
        {
        }
    }
    #endregion
}
