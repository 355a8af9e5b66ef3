using MelreTix.Service.Behaviors.ErrorHandling;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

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
            endpointDispatcher.DispatchRuntime.ChannelDispatcher.ErrorHandlers.Add(new RestErrorBehavior());
        }
    }
}
