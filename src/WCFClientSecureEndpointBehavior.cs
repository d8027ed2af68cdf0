/*
 * Plugs a WCFClientSecureMessageInspector into a client endpoint so requests and replies on that
 * client pass through it. The configuration extension element creates this behavior, and only the
 * client-side hook does any work.
 */
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;

namespace WCFClientSecure
{
    public class WCFClientSecureEndpointBehavior : IEndpointBehavior
    {
        #region <<--- IEndpointBehavior Members --->>

        /// <summary>
        /// Adds no binding parameters, so the binding's own settings stay as they are.
        /// </summary>
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        /// <summary>
        /// Add Inspector to client.
        /// </summary>
        /// <param name="endpoint"></param>
        /// <param name="clientRuntime"></param>
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            //Add Inspector to client
            clientRuntime.MessageInspectors.Add(new WCFClientSecureMessageInspector());
        }

        /// <summary>
        /// Service-side dispatch is left untouched, so the inspector applies only on clients.
        /// </summary>
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            //Not implement
        }

        public void Validate(ServiceEndpoint endpoint)
        {
            //Not Implement
        }

        #endregion
    }
}
