using System;
using System.ServiceModel.Configuration;
using System.ServiceModel.Channels;

namespace MelreTix.Service.Channels.JsonpCallback
{
    /// <summary>
    /// Binding element that puts JsonpCallbackChannelListener into the channel stack. It holds no
    /// state, so Clone and the copy constructor give an equivalent instance.
    /// </summary>
    internal class JsonpCallbackBindingElement : BindingElement
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonpCallbackBindingElement"/> class.
        /// </summary>
        public JsonpCallbackBindingElement()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonpCallbackBindingElement"/> class.
        /// </summary>
        /// <param name="bindingElement">The binding element.</param>
        public JsonpCallbackBindingElement(JsonpCallbackBindingElement bindingElement)
            : base()
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public override BindingElement Clone()
        {
            return new JsonpCallbackBindingElement(this);
        }

        /// <summary>
        /// Gets the property.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public override T GetProperty<T>(BindingContext context)
        {
            // This element answers no property queries itself; every query goes to the next
            // element down the stack.
            return context.GetInnerProperty<T>();
        }

        /// <summary>
        /// Builds the channel listener.
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            // The as cast yields null for any channel shape other than IReplyChannel, so
            // CanBuildChannelListener should be checked first.
            return new JsonpCallbackChannelListener(context) as IChannelListener<TChannel>;
        }

        /// <summary>
        /// Determines whether this instance [can build channel listener] the specified context.
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("Context missing");
            }

            // Only the request/reply shape is supported, and only when the inner elements can
            // build that same shape.
            return typeof(TChannel) == typeof(IReplyChannel) && context.CanBuildInnerChannelListener<TChannel>();
        }

        #endregion
    }

    /// <summary>
    /// Configuration element that lets this binding element be added from config.
    /// BindingElementType and CreateBindingElement must name the same type.
    /// </summary>
    public class JsonpCallbackBindingExtension : BindingElementExtensionElement
    {
        #region Properties

        /// <summary>
        /// Gets the type of the binding element.
        /// </summary>
        /// <value>
        /// The type of the binding element.
        /// </value>
        public override Type BindingElementType
        {
            get { return typeof(JsonpCallbackBindingElement); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Creates the binding element.
        /// </summary>
        /// <returns></returns>
        protected override BindingElement CreateBindingElement()
        {
            JsonpCallbackBindingElement jsonpCallbackBindingElement = new JsonpCallbackBindingElement();
            return jsonpCallbackBindingElement;
        }

        #endregion
    }
}
