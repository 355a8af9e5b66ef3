using MelreTix.Service.Behaviors.ErrorHandling;
using System;
using System.Linq;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace MelreTix.Service.Behaviors.EndpointBehaviors {
    /// <summary>
    /// Rest web http behavior.
    /// </summary>
    public class RestWebHttpBehavior : WebHttpBehavior {

        /// <summary>
        /// <see cref="System.ServiceModel.Description.WebHttpBehavior"/>
        /// </summary>
        /// <param name="endpoint"></param>
        /// <param name="endpointDispatcher"></param>
        protected override void AddServerErrorHandlers(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) {
            // Base is not called, so RestErrorBehavior is the only error handler this behavior
            // adds.
            endpointDispatcher.DispatchRuntime.ChannelDispatcher.ErrorHandlers.Add(new RestErrorBehavior());
        }

        /// <summary>
        /// Mono's selector takes the first template that matches, where WCF on .NET prefers, segment by segment,
        /// a literal to a variable; so it is given the operations in that order (the contract keeps its own).
        /// </summary>
        /// <param name="endpoint"></param>
        protected override WebHttpDispatchOperationSelector GetOperationSelector(ServiceEndpoint endpoint) {
            var contract = new ContractDescription(endpoint.Contract.Name, endpoint.Contract.Namespace);
            // The sort key has one char per path segment: "0" for a literal, "1" for a {variable}.
            // The query is ignored. "items/latest" gives "00", which sorts before "items/{id}" at
            // "01". An operation with neither WebGet nor WebInvoke throws.
            foreach (var od in endpoint.Contract.Operations.OrderBy(o => string.Concat((o.Behaviors.Find<WebGetAttribute>()?.UriTemplate ?? o.Behaviors.Find<WebInvokeAttribute>().UriTemplate)
                .Split('?')[0].Trim('/').Split('/').Select(s => s.StartsWith("{") ? "1" : "0")), StringComparer.Ordinal))
                contract.Operations.Add(od);
            return base.GetOperationSelector(new ServiceEndpoint(contract, endpoint.Binding, endpoint.Address));
        }
    }
}
