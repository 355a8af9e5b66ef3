using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;

using MelreTix.Service.Core;
using MelreTix.Service.Behaviors.ErrorHandling;

using static Obvetro.Common.Constants;

namespace MelreTix.Service.Channels.Core
{
    /// <summary>
    /// Custom Channel.
    /// </summary>
    internal class Obvetro50Channel : ChannelBase, IReplyChannel
    {
        #region Properties

        /// <summary>
        /// Wraps an inner reply channel. Open, close, abort and waiting go straight to it. Every
        /// received request passes through OnReceive and every reply through OnSend, which
        /// subclasses override.
        /// </summary>
        protected IReplyChannel InnerChannel { get; set; }
        protected Message RequestMessage { get; set; }
        protected MessageContext RequestContext { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Obvetro50Channel"/> class.
        /// </summary>
        /// <param name="manager">The manager.</param>
        /// <param name="innerChannel">The inner channel.</param>
        public Obvetro50Channel(ChannelManagerBase manager, IReplyChannel innerChannel)
            : base(manager)
        {
            // Every member dereferences InnerChannel, so null is rejected here rather than on
            // first use.
            if (innerChannel == null)
            {
                throw new ArgumentException("Obvetro50Channel requires a non-null inner channel.", "innerChannel");
            }

            this.InnerChannel = innerChannel;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Called when [receive].
        /// </summary>
        /// <param name="message">The message.</param>
        protected virtual void OnReceive(ref Message message)
        {

        }

        /// <summary>
        /// Called when [send].
        /// </summary>
        /// <param name="message">The message.</param>
        protected virtual void OnSend(ref Message message)
        {

        }

        /// <summary>
        /// Processes the request context.
        /// </summary>
        /// <param name="requestContext">The request context.</param>
        /// <returns></returns>
        public bool ProcessRequestContext(ref RequestContext requestContext)
        {
            // A null context ends the receive loops and is passed to the caller unchanged.
            if (requestContext == null)
            {
                return true;
            }

            Message incomingMessage = requestContext.RequestMessage;
            // Kept to tell a message that OnReceive cleared apart from one that was null from the
            // start.
            Message orginalIncomingMessage = incomingMessage;

            if (incomingMessage != null)
            {
                this.OnReceive(ref incomingMessage);
            }

            // There are three outcomes. The message survived, or was null from the start, and the
            // request is wrapped. The surviving message is flagged, and the request is answered
            // here. Or OnReceive cleared a non-null message, and the request is dropped.
            if (incomingMessage != null || orginalIncomingMessage == null)
            {
                // Wrapping routes every later reply through OnSend. The service reads
                // RequestMessage from the inner context, so only in-place changes OnReceive made
                // to the original message reach it. A substituted message takes effect only when
                // it carries SHORTCIRCUITMESSAGE.
                requestContext = new InterceptingRequestContext(this, requestContext);

                bool shortCircuitMessage = false;
                if (incomingMessage != null && incomingMessage.Properties.ContainsKey("SHORTCIRCUITMESSAGE"))
                {
                    // Convert.ToBoolean accepts the bool set by SendErrorMessage and
                    // SendOverrideMessage, as well as strings such as "true".
                    shortCircuitMessage = Convert.ToBoolean(incomingMessage.Properties["SHORTCIRCUITMESSAGE"]);
                }

                if (shortCircuitMessage == true)
                {
                    // The replacement goes back to the client as the answer, passing through
                    // OnSend. The request is then aborted so it never reaches the service.
                    requestContext.Reply(incomingMessage);
                    requestContext.Abort();

                    // Null makes this method return false, so the receive loops discard the
                    // request and wait for the next one.
                    requestContext = null;
                }
            }
            else
            {
                // OnReceive cleared the message, so the request is aborted without any reply and
                // the loop moves on.
                requestContext.Abort();
                requestContext = null;
            }


            return (requestContext != null);
        }

        /// <summary>
        /// Sends the error message.
        /// </summary>
        /// <param name="incomingMessage">The incoming message.</param>
        /// <param name="errorMessage">The error message.</param>
        protected void SendErrorMessage(ref Message incomingMessage, RestErrorMessage errorMessage)
        {
            // Swaps the caller's message for errorMessage, flagged to short-circuit. A null
            // errorMessage leaves the request untouched.
            if (errorMessage != null)
            {
                // A format already set by the caller is kept. Otherwise the format, and the status
                // rules below, come from the request path.
                if (!errorMessage.Properties.ContainsKey("WebBodyFormatMessageProperty"))
                {
                    // set default webBodyFormatMessageProperty
                    EndpointContentType dynamicEndPoint = ContentTypeMatcher.GetDynamicContentTypeFromUri(incomingMessage.Headers.To.AbsolutePath);
                    errorMessage.Properties["WebBodyFormatMessageProperty"] = new WebBodyFormatMessageProperty(ContentTypeMatcher.GetFormatDynamicContentType(dynamicEndPoint));

                    // script expects a 200 message response, with html handle error normally

                    if (dynamicEndPoint == EndpointContentType.Script)
                    {
                        HttpResponseMessageProperty responseMessage = new HttpResponseMessageProperty();
                        responseMessage.StatusCode = HttpStatusCode.OK;
                        errorMessage.Properties[HttpResponseMessageProperty.Name] = responseMessage;
                    }
                    else if (dynamicEndPoint == EndpointContentType.Text)
                    {
                        // Text endpoints have the error content type switched to Html and are
                        // answered with status 200, like script endpoints.
                        errorMessage.Properties["iapi_ctype"] = EndpointContentType.Html.ToString();

                        HttpResponseMessageProperty responseMessage = new HttpResponseMessageProperty();
                        responseMessage.StatusCode = HttpStatusCode.OK;
                        errorMessage.Properties[HttpResponseMessageProperty.Name] = responseMessage;
                    }
                }

                // return properties that may have been in the incoming message.
                foreach (string value in IApiProperties.GetValues())
                {
                    // The OAuth token property is never copied onto the error reply; every other
                    // IApiProperties value present on the request is.
                    if (incomingMessage.Properties.Keys.Contains(value) && value != "iapi_oauth_token")
                    {
                        errorMessage.Properties[value] = incomingMessage.Properties[value];
                    }
                }

                // Add throws if the key already exists, so an error message can pass through this
                // method only once.
                errorMessage.Properties.Add("SHORTCIRCUITMESSAGE", true);
                // Through ref, the caller's variable now holds the error reply;
                // ProcessRequestContext finds the flag and answers with it.
                incomingMessage = errorMessage;
            }
        }

        /// <summary>
        /// Sends the override message.
        /// </summary>
        /// <param name="incomingMessage">The incoming message.</param>
        /// <param name="overrideMessage">The override message.</param>
        protected void SendOverrideMessage(ref Message incomingMessage, Message overrideMessage)
        {
            // Same as SendErrorMessage but with no content-type or status defaults; the override
            // message's own properties decide the format.
            if (overrideMessage != null)
            {
                // return properties that may have been in the incoming message.
                foreach (string value in IApiProperties.GetValues())
                {
                    if (incomingMessage.Properties.Keys.Contains(value) && value != "iapi_oauth_token")
                    {
                        overrideMessage.Properties[value] = incomingMessage.Properties[value];
                    }
                }

                // As in SendErrorMessage, Add throws if the message already carries the flag.
                overrideMessage.Properties.Add("SHORTCIRCUITMESSAGE", true);
                incomingMessage = overrideMessage;
            }
        }

        /// <summary>
        /// Gets the property.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public override T GetProperty<T>()
        {
            // Properties the base channel knows take precedence; anything else is answered by the
            // inner channel.
            T localProperty = base.GetProperty<T>();

            if (localProperty != null)
            {
                return localProperty;
            }

            return this.InnerChannel.GetProperty<T>();
        }

        /// <summary>
        /// Called when [abort].
        /// </summary>
        protected override void OnAbort()
        {
            this.InnerChannel.Abort();
        }

        /// <summary>
        /// Called when [begin close].
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="state">The state.</param>
        /// <returns></returns>
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return this.InnerChannel.BeginClose(timeout, callback, state);
        }

        /// <summary>
        /// Called when [begin open].
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="state">The state.</param>
        /// <returns></returns>
        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return this.InnerChannel.BeginOpen(timeout, callback, state);
        }

        /// <summary>
        /// Called when [close].
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        protected override void OnClose(TimeSpan timeout)
        {
            this.InnerChannel.Close(timeout);
        }

        /// <summary>
        /// Called when [end close].
        /// </summary>
        /// <param name="result">The result.</param>
        protected override void OnEndClose(IAsyncResult result)
        {
            this.InnerChannel.EndClose(result);
        }

        /// <summary>
        /// Called when [end open].
        /// </summary>
        /// <param name="result">The result.</param>
        protected override void OnEndOpen(IAsyncResult result)
        {
            this.InnerChannel.EndOpen(result);
        }

        /// <summary>
        /// Called when [open].
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        protected override void OnOpen(TimeSpan timeout)
        {
            this.InnerChannel.Open(timeout);
        }

        /// <summary>
        /// Begins the name of the receive request sync alt.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="state">The state.</param>
        /// <returns></returns>
        public IAsyncResult BeginReceiveRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            // The async result runs the same receive-and-filter loop as ReceiveRequest, repeating
            // until a request survives ProcessRequestContext.
            ReceiveRequestAsyncResult result = new ReceiveRequestAsyncResult(this, timeout, callback, state);
            result.Begin();
            return result;
        }

        /// <summary>
        /// Begins the name of the receive request sync alt.
        /// </summary>
        /// <param name="callback">The callback.</param>
        /// <param name="state">The state.</param>
        /// <returns></returns>
        public IAsyncResult BeginReceiveRequest(AsyncCallback callback, object state)
        {
            return this.BeginReceiveRequest(DefaultReceiveTimeout, callback, state);
        }

        /// <summary>
        /// Begins the name of the try receive request sync alt.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="state">The state.</param>
        /// <returns></returns>
        public IAsyncResult BeginTryReceiveRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            TryReceiveRequestAsyncResult result = new TryReceiveRequestAsyncResult(this, timeout, callback, state);
            result.Begin();
            return result;
        }

        /// <summary>
        /// Begins the name of the wait for request sync alt.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="state">The state.</param>
        /// <returns></returns>
        public IAsyncResult BeginWaitForRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            // Waiting consumes no message, so no filtering applies and the call goes straight
            // through.
            return this.InnerChannel.BeginWaitForRequest(timeout, callback, state);
        }

        /// <summary>
        /// Ends the name of the receive request sync alt.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <returns></returns>
        public RequestContext EndReceiveRequest(IAsyncResult result)
        {
            return ReceiveRequestAsyncResult.End(result);
        }

        /// <summary>
        /// Ends the name of the try receive request sync alt.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public bool EndTryReceiveRequest(IAsyncResult result, out RequestContext context)
        {
            return TryReceiveRequestAsyncResult.End(result, out context);
        }

        /// <summary>
        /// Ends the name of the wait for request sync alt.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <returns></returns>
        public bool EndWaitForRequest(IAsyncResult result)
        {
            return this.InnerChannel.EndWaitForRequest(result);
        }

        /// <summary>
        /// Gets the local address.
        /// </summary>
        /// <value>
        /// The local address.
        /// </value>
        public EndpointAddress LocalAddress
        {
            get { return InnerChannel.LocalAddress; }
        }

        /// <summary>
        /// Receives the request sync alt.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <returns></returns>
        public RequestContext ReceiveRequest(TimeSpan timeout)
        {
            RequestContext context;

            // Requests that ProcessRequestContext drops or answers are consumed here. Each retry
            // gets the full timeout again, so the total wait can exceed the timeout.
            do
            {
                context = this.InnerChannel.ReceiveRequest(timeout);
            }
            while (!this.ProcessRequestContext(ref context));

            return context;
        }

        /// <summary>
        /// Receives the request sync alt.
        /// </summary>
        /// <returns></returns>
        public RequestContext ReceiveRequest()
        {
            return this.ReceiveRequest(DefaultReceiveTimeout);
        }

        /// <summary>
        /// Tries the receive request sync alt.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public bool TryReceiveRequest(TimeSpan timeout, out RequestContext context)
        {
            bool receivedContext;

            do
            {
                // A false result ends the loop without filtering, and context is whatever the
                // inner channel returned with it.
                receivedContext = this.InnerChannel.TryReceiveRequest(timeout, out context);
            }
            while (receivedContext && !this.ProcessRequestContext(ref context));

            return receivedContext;
        }

        /// <summary>
        /// Waits for request sync alt.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <returns></returns>
        public bool WaitForRequest(TimeSpan timeout)
        {
            return this.InnerChannel.WaitForRequest(timeout);
        }

        #endregion

        #region Sub-Classes

        /// <summary>
        /// Generic sync alternator.
        /// </summary>
        private abstract class ReceiveRequestAsyncResultBase : AsyncResult
        {
            /// <summary>
            /// Shared logic for both async receive paths. It begins an inner receive, filters the
            /// result through ProcessRequestContext, and begins again until a request survives.
            /// </summary>
            private RequestContext requestContext;
            private Obvetro50Channel channel;
            private AsyncCallback onReceive;

            protected abstract IAsyncResult BeginReceiveRequest(AsyncCallback callback, object state);
            protected abstract RequestContext EndReceiveRequest(IAsyncResult result);

            /// <summary>
            /// Initializes a new instance of the <see cref="ReceiveRequestAsyncResultBase"/> class.
            /// </summary>
            /// <param name="channel">The protocol channel.</param>
            /// <param name="callback">The callback.</param>
            /// <param name="state">The state.</param>
            protected ReceiveRequestAsyncResultBase(Obvetro50Channel channel, AsyncCallback callback, object state)
                : base(callback, state)
            {
                this.channel = channel;
                // One delegate instance is reused for every inner begin call.
                this.onReceive = new AsyncCallback(OnReceive);
            }

            /// <summary>
            /// Gets the resulting request context.
            /// </summary>
            protected RequestContext RequestContext
            {
                get { return this.requestContext; }
            }

            public void Begin()
            {
                IAsyncResult result = this.BeginReceiveRequest(onReceive, null);
                // A synchronous completion is handled inline; if the loop then leaves a receive
                // pending, the callback finishes the operation later. Exceptions on this path go
                // straight to the caller of Begin.
                if (result.CompletedSynchronously && HandleReceiveComplete(result))
                {
                    base.Complete(true);
                }
            }

            private bool HandleReceiveComplete(IAsyncResult result)
            {
                do
                {
                    this.requestContext = this.EndReceiveRequest(result);
                    if (this.channel.ProcessRequestContext(ref requestContext))
                    {
                        return true;
                    }

                    // Looping while completions stay synchronous keeps a run of quick receives
                    // from recursing through the callback.
                    result = this.BeginReceiveRequest(this.onReceive, null);
                }
                while ((result.CompletedSynchronously));

                // False means an inner receive is still pending and OnReceive will pick it up.
                return false;
            }

            private void OnReceive(IAsyncResult result)
            {
                // Synchronous completions are already handled by Begin or by the loop that started
                // them; handling them here too would process the same result twice.
                if (result.CompletedSynchronously)
                {
                    return;
                }

                bool complete = false;
                Exception completeException = null;

                try
                {
                    complete = this.HandleReceiveComplete(result);
                }
                catch (Exception exception)
                {
                    // An exception cannot be thrown back from a callback, so it is stored and
                    // handed to Complete instead.
                    completeException = exception;
                    complete = true;
                }

                if (complete)
                {
                    base.Complete(false, completeException);
                }
            }
        }

        /// <summary>
        /// TryReceiveRequest sync Alternator.
        /// </summary>
        private class TryReceiveRequestAsyncResult : ReceiveRequestAsyncResultBase
        {
            private IReplyChannel innerChannel;
            private TimeSpan timeout;
            /// <summary>
            /// Holds the inner try-receive result, which EndTryReceiveRequest returns together with
            /// the filtered context.
            /// </summary>
            private bool returnValue;

            public TryReceiveRequestAsyncResult(Obvetro50Channel channel, TimeSpan timeout, AsyncCallback callback, object state)
                : base(channel, callback, state)
            {
                this.innerChannel = channel.InnerChannel;
                this.timeout = timeout;
            }

            protected override IAsyncResult BeginReceiveRequest(AsyncCallback callback, object state)
            {
                return this.innerChannel.BeginTryReceiveRequest(this.timeout, callback, state);
            }

            protected override RequestContext EndReceiveRequest(IAsyncResult result)
            {
                RequestContext requestContext;
                this.returnValue = this.innerChannel.EndTryReceiveRequest(result, out requestContext);
                return requestContext;
            }

            public static bool End(IAsyncResult result, out RequestContext requestContext)
            {
                TryReceiveRequestAsyncResult completeResult = AsyncResult.End<TryReceiveRequestAsyncResult>(result);
                requestContext = completeResult.RequestContext;
                return completeResult.returnValue;
            }
        }

        /// <summary>
        /// recieve request sync alt.
        /// </summary>
        private class ReceiveRequestAsyncResult : ReceiveRequestAsyncResultBase
        {
            private IReplyChannel innerChannel;
            private TimeSpan timeout;

            public ReceiveRequestAsyncResult(Obvetro50Channel channel, TimeSpan timeout, AsyncCallback callback, object state)
                : base(channel, callback, state)
            {
                this.innerChannel = channel.InnerChannel;
                this.timeout = timeout;
            }

            protected override IAsyncResult BeginReceiveRequest(AsyncCallback callback, object state)
            {
                return this.innerChannel.BeginReceiveRequest(this.timeout, callback, state);
            }

            protected override RequestContext EndReceiveRequest(IAsyncResult result)
            {
                return this.innerChannel.EndReceiveRequest(result);
            }

            public static RequestContext End(IAsyncResult result)
            {
                return AsyncResult.End<ReceiveRequestAsyncResult>(result).RequestContext;
            }
        }

        /// <summary>
        /// implementation of Obvetro50Channel Request context.
        /// </summary>
        private class InterceptingRequestContext : RequestContext
        {
            private Obvetro50Channel channel;
            private RequestContext innerContext;

            /// <summary>
            /// Context handed to the service in place of the inner one. Every member delegates to
            /// the inner context, except that replies first pass through the channel's OnSend.
            /// </summary>
            public InterceptingRequestContext(Obvetro50Channel channel, RequestContext innerContext)
            {
                this.channel = channel;
                this.innerContext = innerContext;
            }

            public override Message RequestMessage
            {
                get { return innerContext.RequestMessage; }
            }

            public override void Abort()
            {
                innerContext.Abort();
            }

            public override IAsyncResult BeginReply(Message message, AsyncCallback callback, object state)
            {
                return this.BeginReply(message, channel.DefaultSendTimeout, callback, state);
            }

            public override IAsyncResult BeginReply(Message message, TimeSpan timeout, AsyncCallback callback, object state)
            {
                Message replacementMessage = message;
                // OnSend may substitute a different message, and the substitute is what gets sent.
                this.OnSend(ref replacementMessage);
                return this.innerContext.BeginReply(replacementMessage, timeout, callback, state);
            }

            public override void Close()
            {
                innerContext.Close();
            }

            public override void Close(TimeSpan timeout)
            {
                innerContext.Close(timeout);
            }

            protected override void Dispose(bool disposing)
            {
                try
                {
                    // Only an explicit dispose releases the inner context; base cleanup runs even
                    // if that throws.
                    if (disposing)
                    {
                        ((IDisposable)this.innerContext).Dispose();
                    }
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }

            public override void EndReply(IAsyncResult result)
            {
                this.innerContext.EndReply(result);
            }

            private void OnSend(ref Message message)
            {
                channel.OnSend(ref message);
            }

            public override void Reply(Message message)
            {
                this.Reply(message, channel.DefaultSendTimeout);
            }

            public override void Reply(Message message, TimeSpan timeout)
            {
                Message replacementMessage = message;
                this.OnSend(ref replacementMessage);
                this.innerContext.Reply(replacementMessage, timeout);
            }
        }

        #endregion
    }
}
