using System.ServiceModel;

namespace MelreTix.Service
{
    /// <summary>
    /// Base of the service class. The OAuth and TestAccount channels put the caller into the
    /// incoming message properties (iapi_user_token, iapi_consumer, iapi_oauth_token); the
    /// service's members read them from there during the call (Mono builds the instance
    /// outside the call's OperationContext).
    /// </summary>
    public abstract class BaseWebService
    {
        /// <summary>
        /// The incoming message property of that name, or null outside a call or when absent.
        /// </summary>
        protected static T IncomingProperty<T>(string name) where T : class
        {
            object value;
            OperationContext context = OperationContext.Current;
            return context != null && context.IncomingMessageProperties.TryGetValue(name, out value) ? value as T : null;
        }
    }
}
