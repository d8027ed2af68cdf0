using System;

namespace WCFClientSecure
{
    /// <summary>
    /// Agrega WCFClientSecureEndpointBehavior a la definición de Comportamiento de un Endpoint.
    /// </summary>
    public class WCFClientSecureBehaviorExtensionElement : System.ServiceModel.Configuration.BehaviorExtensionElement
    {

        /// <summary>
        /// Obtiene el tipo de comportamiento para el que esta configurado el BehaviorExtensionElement. 
        /// </summary>
        public override Type BehaviorType
        {
            // This tells WCF config which behavior type this extension element stands for.
            get
            {
                return typeof(WCFClientSecureEndpointBehavior);
            }
        }

        /// <summary>
        /// Crea un comportamiento de las características descritas en el BehaviorExtensionElement actual
        /// </summary>
        /// <returns>
        /// Un objeto que exponga el tipo especificado por la propiedad System.ServiceModel.Configuration.BehaviorExtensionElement.BehaviorType
        /// </returns>
        protected override object CreateBehavior()
        {
            // Every endpoint configured with this element gets its own behavior instance and,
            // through it, its own inspector.
            return new WCFClientSecureEndpointBehavior();
        }
    }
}
