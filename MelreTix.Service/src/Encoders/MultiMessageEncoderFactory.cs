/*
 * Gives the channel stack a MultiEncoder built once per factory, with no SOAP envelope version.
 */
using System.ServiceModel.Channels;

namespace MelreTix.Service.Encoders
{
    public class MultiMessageEncoderFactory : MessageEncoderFactory
    {
        /// <summary>
        /// Every read of Encoder returns this same instance, so values set through SetContentMedia
        /// apply to all its callers.
        /// </summary>
        private MessageEncoder encoder;
        private MessageVersion version;

        internal MultiMessageEncoderFactory()
        {
            encoder = new MultiEncoder();
            version = MessageVersion.None;
        }

        public override MessageEncoder Encoder
        {
            get { return encoder; }
        }

        public override MessageVersion MessageVersion
        {
            get { return version; }
        }
    }
}
