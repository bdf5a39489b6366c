// Stand-in for the cloud relay client package (Microsoft.ServiceBus), which no registry here serves.
// It is a plain stand-in: only the members the tunnel host and the service agent call, so their
// relay endpoint builds; there is no relay behind it, and its binding is plain net.tcp.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Microsoft.ServiceBus
{
    public static class ServiceBusEnvironment
    {
        /// <summary>
        /// The address of a path in a relay namespace.
        /// </summary>
        public static Uri CreateServiceUri(string scheme, string serviceNamespace, string servicePath)
        {
            return new UriBuilder(scheme, serviceNamespace) { Path = servicePath }.Uri;
        }
    }

    public class NetTcpRelayBinding : NetTcpBinding
    {
        public NetTcpRelayBinding()
            : base(SecurityMode.None)
        {
        }
    }

    public class TokenProvider
    {
        public static TokenProvider CreateSharedAccessSignatureTokenProvider(string keyName, string sharedAccessKey)
        {
            return new TokenProvider();
        }
    }

    /// <summary>
    /// Carries the credentials an endpoint presents to the relay.
    /// </summary>
    public class TransportClientEndpointBehavior : IEndpointBehavior
    {
        public TokenProvider TokenProvider { get; set; }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
