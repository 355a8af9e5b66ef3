/*
 * Lets configuration register RestWebHttpBehavior by name: BehaviorType reports that type, and
 * CreateBehavior returns a fresh instance, which brings in the custom error handler and operation
 * ordering.
 */
using MelreTix.Service.Behaviors.EndpointBehaviors;
using System;
using System.ServiceModel.Configuration;

namespace MelreTix.Service.Behaviors.ErrorHandling {
    /// <summary>
    /// Rest behavior extension.
    /// </summary>
    public class RestBehaviorExtension : BehaviorExtensionElement {
        
        public override Type BehaviorType {
            get { return typeof(RestWebHttpBehavior); }
        }


        /// <summary>
        /// <see cref="System.ServiceModel.Configuration.BehaviorExtensionElement"/>
        /// </summary>
        /// <returns></returns>
        protected override Object CreateBehavior() {
            return new RestWebHttpBehavior();
        }
    }
}
