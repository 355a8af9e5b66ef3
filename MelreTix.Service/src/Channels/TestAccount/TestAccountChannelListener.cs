using System;
using System.ServiceModel.Channels;

using MelreTix.Service.Channels.Core;

namespace MelreTix.Service.Channels.TestAccount
{
    /// <summary>
    /// Same as the base listener but hands out TestAccountChannel, so every accepted channel
    /// authenticates its requests as the configured account.
    /// </summary>
    internal class TestAccountChannelListener : Obvetro50ChannelListener
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TestAccountChannelListener"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        public TestAccountChannelListener(BindingContext context)
            : base(context)
        {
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
                return null;
            }

            return new TestAccountChannel(this, inner);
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

            // The async accept path must create the same channel type as OnAcceptChannel.
            return new TestAccountChannel(this, inner);
        }
        #endregion
    }
}
