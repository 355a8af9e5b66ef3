/*
 * Accepts channels from the inner listener, either synchronously or when an asynchronous accept
 * completes, and wraps each one in an HLChannel so its messages pass through the HL processing.
 */
using System;
using System.ServiceModel.Channels;
using MelreTix.Service.Channels.Core;

namespace MelreTix.Service.Channels.HLRest
{
    class HLChannelListener : Obvetro50ChannelListener
    {
        public HLChannelListener(BindingContext context) : base(context)
        {
        }

        protected override IReplyChannel OnAcceptChannel(TimeSpan timeout)
        {
            IReplyChannel innerChannel = this.InnerChannelListener.AcceptChannel(timeout);

            // A null inner channel is passed on as null instead of being wrapped, so callers see
            // no channel.
            if (innerChannel == null)
            {
                return null;
            }

            return new HLChannel(this, innerChannel);
        }

        protected override IReplyChannel OnEndAcceptChannel(IAsyncResult result)
        {
            IReplyChannel innerChannel = this.InnerChannelListener.EndAcceptChannel(result);

            if (innerChannel == null)
            {
                return null;
            }

            return new HLChannel(this, innerChannel);
        }
    }
}
