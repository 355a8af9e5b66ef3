/*
 * Wraps each reply channel the inner listener accepts in a CacheMsgChannel that also gets this
 * listener, on both the synchronous and the asynchronous accept path.
 */
using MelreTix.Service.Channels.Core;
using System;
using System.ServiceModel.Channels;

namespace MelreTix.Service.Channels.CacheMsg {
    /// <summary>
    /// Cache msg channel listener.
    /// </summary>
    class CacheMsgChannelListener : Obvetro50ChannelListener {

        public CacheMsgChannelListener(BindingContext context) : base(context) { }

        protected override IReplyChannel OnAcceptChannel(TimeSpan timeout) {
            IReplyChannel innerChannel = InnerChannelListener.AcceptChannel(timeout);
            // A null from the inner listener is returned as null without a wrapper, the same as on
            // the asynchronous path below.
            if (innerChannel == null) {
                return null;
            }
            return new CacheMsgChannel(this, innerChannel);
        }

        protected override IReplyChannel OnEndAcceptChannel(IAsyncResult result) {
            IReplyChannel innerChannel = InnerChannelListener.EndAcceptChannel(result);
            if (innerChannel == null) {
                return null;
            }
            return new CacheMsgChannel(this, innerChannel);
        }
    }
}
