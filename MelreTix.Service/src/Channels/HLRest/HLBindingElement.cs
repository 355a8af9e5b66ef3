/*
 * Plugs the HL channel into a channel stack. The binding element builds an HLChannelListener,
 * which wraps each accepted reply channel in an HLChannel, and the extension element lets
 * configuration create the element.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
namespace MelreTix.Service.Channels.HLRest
{
    class HLBindingElement : BindingElement
    {
        public HLBindingElement()
        {
        }

        public HLBindingElement(HLBindingElement bindingElement)
        {

        }

        #region BindingElement Members

        /// <summary>
        /// The copy constructor copies nothing because the element holds no state, so a clone is
        /// just a fresh instance.
        /// </summary>
        public override BindingElement Clone()
        {
            return new HLBindingElement(this);
        }

        public override T GetProperty<T>(BindingContext context)
        {
            return context.GetInnerProperty<T>();
        }

        /// <summary>
        /// The as cast yields null for any channel type other than the one the listener produces,
        /// which is why CanBuildChannelListener admits only IReplyChannel.
        /// </summary>
        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            return new HLChannelListener(context) as IChannelListener<TChannel>;
        }

        public override Boolean CanBuildChannelListener<TChannel>(BindingContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("Context missing");
            }

            return ((typeof(TChannel) == typeof(IReplyChannel)) && (context.CanBuildInnerChannelListener<TChannel>()));
        }

        #endregion
    }

    class HLBindingExtension : BindingElementExtensionElement
    {
        public override Type BindingElementType
        {
            get
            {
                return typeof(HLBindingElement);
            }
        }

        protected override BindingElement CreateBindingElement()
        {
            return new HLBindingElement();
        }
    }
}
