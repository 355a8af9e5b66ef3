/*
 * Wraps every reply channel the inner listener accepts, by the synchronous or the asynchronous
 * path, in an OAuthChannel, so all requests on the binding are authenticated first.
 */
using System;
using System.ServiceModel.Channels;
using MelreTix.Service.Channels.Core;

namespace MelreTix.Service.Channels.OAuth
{
    class OAuthChannelListener : Obvetro50ChannelListener
    {
        public OAuthChannelListener(BindingContext context) : base(context)
        {
        }

        protected override IReplyChannel OnAcceptChannel(TimeSpan timeout)
        {
            IReplyChannel innerChannel = this.InnerChannelListener.AcceptChannel(timeout);

            if (innerChannel == null)
            {
                return null;
            }

            return new OAuthChannel(this, innerChannel);
        }

        protected override IReplyChannel OnEndAcceptChannel(IAsyncResult result)
        {
            IReplyChannel innerChannel = this.InnerChannelListener.EndAcceptChannel(result);

            // When the inner listener yields no channel, null is returned rather than a wrapper.
            if (innerChannel == null)
            {
                return null;
            }

            return new OAuthChannel(this, innerChannel);
        }
    }
}
