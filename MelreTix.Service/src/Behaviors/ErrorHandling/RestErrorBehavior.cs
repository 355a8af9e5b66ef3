using MelreTix.Service.Exceptions;
using System;
using System.Net;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace MelreTix.Service.Behaviors.ErrorHandling {
    /// <summary>
    /// Rest error behavior.
    /// </summary>
    class RestErrorBehavior : IErrorHandler {


        /// <summary>
        /// <see cref="System.ServiceModel.Dispatcher.IErrorHandler"/>
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public Boolean HandleError(Exception error) {
            // Returning false leaves the error unhandled, so later error handlers still run.
            return false;
        }


        /// <summary>
        /// <see cref="System.ServiceModel.Dispatcher.IErrorHandler"/>
        /// </summary>
        /// <param name="error"></param>
        /// <param name="version"></param>
        /// <param name="fault"></param>
        public void ProvideFault(Exception error, MessageVersion version, ref Message fault) {
            RESTException restExpection = error as RESTException;

            if (restExpection != null) {
                // A RESTException keeps its own status. Any other error becomes a 500 with the
                // exception message and an empty description.
                fault = new RestErrorMessage(restExpection);
            }
            else {
                fault = new RestErrorMessage(System.Net.HttpStatusCode.InternalServerError, error, String.Empty, null);
                // Mono calls this without a web context for an address that matches no operation.
                if (WebOperationContext.Current != null) {
                    // This must run after the constructor, which sets SuppressEntityBody to true
                    // when a template matched. Only non-REST errors turn the body back on.
                    WebOperationContext.Current.OutgoingResponse.SuppressEntityBody = false;
                }
            }
        }
    }
}
