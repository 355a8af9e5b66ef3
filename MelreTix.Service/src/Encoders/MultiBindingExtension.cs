/*
 * Registers the multi-format encoding element for configuration: the framework reads
 * BindingElementType and calls CreateBindingElement, which returns a fresh element with default
 * settings.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;

namespace MelreTix.Service.Encoders
{
    public class MultiBindingExtension : BindingElementExtensionElement
    {
        public override System.Type BindingElementType
        {
            get { return typeof(MultiMessageEncodingBindingElement); }
        }

        protected override BindingElement CreateBindingElement() { return new MultiMessageEncodingBindingElement(); }

    }
}
