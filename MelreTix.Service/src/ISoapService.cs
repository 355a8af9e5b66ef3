/*
 * Defines a WCF service contract with two process operations: listing by permission type and
 * fetching one by sid.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using MelreTix.Service.Contracts;
using MelreTix.Service.Core;

namespace MelreTix.Service {
    /// <summary>
    /// Process listing contract.
    /// </summary>
    [ServiceContract(Namespace = "api.obvetro.com")]
    public interface ISoapService {
        [OperationContract]
        Contracts.Process.List GetProcesses(string permissionType);


        /// <summary>
        /// Also mapped to HTTP GET; sid binds from the URI path, permissionType from the query
        /// string, with a bare body.
        /// </summary>
        [OperationContract]
        [DynamicContentType]
        [WebGet(
            UriTemplate = "process/get/{sid}?permissionType={permissionType}",
            BodyStyle = WebMessageBodyStyle.Bare)]
        Contracts.Process GetProcess(string sid, string permissionType);

    }
}
