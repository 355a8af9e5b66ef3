/*
 * Binding element that puts MultiEncoder into a service's channel stack; its MessageVersion is
 * fixed at None.
 */
using System.ServiceModel.Channels;

namespace MelreTix.Service.Encoders
{
    public class MultiMessageEncodingBindingElement : MessageEncodingBindingElement
    {
        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            // The element is added to the binding parameters before the base builds the listener,
            // because that is where the transport looks for its message encoding element.
            context.BindingParameters.Add(this);
            return base.BuildChannelListener<TChannel>(context);
        }

        public override MessageEncoderFactory CreateMessageEncoderFactory() { return new MultiMessageEncoderFactory(); }

        public override MessageVersion MessageVersion
        {
            get { return System.ServiceModel.Channels.MessageVersion.None; }
            // Assigned values are ignored.
            set { }
        }

        public override BindingElement Clone() { return new MultiMessageEncodingBindingElement(); }
    }
}
