using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;

namespace MelreTix.Service.Channels.Core
{
    /// <summary>
    /// Custom Obvetro50ChannelListener.
    /// </summary>
    internal class Obvetro50ChannelListener : ChannelListenerBase<IReplyChannel>
    {
        #region Properties

        /// <summary>
        /// Wraps an inner reply-channel listener and hands out Obvetro50Channel wrappers. Open,
        /// close, abort, waiting and Uri all go to the inner listener.
        /// </summary>
        protected IChannelListener<IReplyChannel> InnerChannelListener { get; set; }
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Obvetro50ChannelListener"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        public Obvetro50ChannelListener(BindingContext context)
        {
            // The inner listener is built from the elements below this one in the binding, so a
            // null result means nothing below can accept reply channels.
            this.InnerChannelListener = context.BuildInnerChannelListener<IReplyChannel>();

            if (this.InnerChannelListener == null)
            {
                throw new InvalidOperationException("RestChessChannelListener requires an inner IChannelListener");
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Called when [accept channel].
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <returns></returns>
        protected override IReplyChannel OnAcceptChannel(TimeSpan timeout)
        {
            IReplyChannel inner = this.InnerChannelListener.AcceptChannel(timeout);
            if (inner == null)
            {
                // A null accept from the inner listener is returned as null rather than wrapped.
                return null;
            }

            // Passing this as the manager gives the channel its default timeouts from this
            // listener.
            return new Obvetro50Channel(this, inner);
        }

        /// <summary>
        /// Called when [begin accept channel].
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="state">The state.</param>
        /// <returns></returns>
        protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            // Only the inner accept starts here, and wrapping happens in OnEndAcceptChannel. A
            // subclass that wraps a different channel type must override both OnAcceptChannel and
            // OnEndAcceptChannel, or async accepts yield the base type.
            return this.InnerChannelListener.BeginAcceptChannel(timeout, callback, state);
        }

        /// <summary>
        /// Called when [end accept channel].
        /// </summary>
        /// <param name="result">The result.</param>
        /// <returns></returns>
        protected override IReplyChannel OnEndAcceptChannel(IAsyncResult result)
        {
            IReplyChannel inner = this.InnerChannelListener.EndAcceptChannel(result);
            if (inner == null)
            {
                return null;
            }

            return new Obvetro50Channel(this, inner);
        }

        /// <summary>
        /// Called when [begin wait for channel].
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="state">The state.</param>
        /// <returns></returns>
        protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return this.InnerChannelListener.BeginWaitForChannel(timeout, callback, state);
        }

        /// <summary>
        /// Called when [end wait for channel].
        /// </summary>
        /// <param name="result">The result.</param>
        /// <returns></returns>
        protected override bool OnEndWaitForChannel(IAsyncResult result)
        {
            return this.InnerChannelListener.EndWaitForChannel(result);
        }

        /// <summary>
        /// Called when [wait for channel].
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <returns></returns>
        protected override bool OnWaitForChannel(TimeSpan timeout)
        {
            return this.InnerChannelListener.WaitForChannel(timeout);
        }

        /// <summary>
        /// Gets the URI.
        /// </summary>
        /// <value>
        /// The URI.
        /// </value>
        public override Uri Uri
        {
            get { return this.InnerChannelListener.Uri; }
        }

        /// <summary>
        /// Gets the property.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public override T GetProperty<T>()
        {
            // Properties the base listener knows take precedence; anything else is answered by the
            // inner listener.
            T localProperty = base.GetProperty<T>();
            if (localProperty != null)
            {
                return localProperty;
            }

            return this.InnerChannelListener.GetProperty<T>();
        }

        /// <summary>
        /// Called when [abort].
        /// </summary>
        protected override void OnAbort()
        {
            this.InnerChannelListener.Abort();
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
            return this.InnerChannelListener.BeginClose(timeout, callback, state);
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
            return this.InnerChannelListener.BeginOpen(timeout, callback, state);
        }

        /// <summary>
        /// Called when [close].
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        protected override void OnClose(TimeSpan timeout)
        {
            this.InnerChannelListener.Close(timeout);
        }

        /// <summary>
        /// Called when [end close].
        /// </summary>
        /// <param name="result">The result.</param>
        protected override void OnEndClose(IAsyncResult result)
        {
            this.InnerChannelListener.EndClose(result);
        }

        /// <summary>
        /// Called when [end open].
        /// </summary>
        /// <param name="result">The result.</param>
        protected override void OnEndOpen(IAsyncResult result)
        {
            this.InnerChannelListener.EndOpen(result);
        }

        /// <summary>
        /// Called when [open].
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        protected override void OnOpen(TimeSpan timeout)
        {
            this.InnerChannelListener.Open(timeout);
        }

        #endregion
    }
}
