/*
 * Checks whether a remote tunnel server can be reached with a client configuration.
 * CheckConnection gets a ChannelFactory from CreateChannelFactory, which takes the first active
 * endpoint in the order TCP, HTTPS, Azure relay. It then calls CheckConnection on one channel and
 * turns each kind of failure into a numeric code. The factory is closed after a successful call
 * and aborted by the finally block on every path. One shared instance is reached through
 * CurrentInstance; it holds no per-call state besides the trace.
 */
using System;
using System.IdentityModel.Tokens;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using S7O.CommonInterfaces;
using S7O.CommonServices.Tunnel;
using S7O.TunnelBasics;
using S7O.TunnelBasics.Trace;
using S7O.TunnelBasics.TunnelInterfaces;

namespace S7O.ServiceAgents
{
    /// <summary>
    /// Client of a remote tunnel server. It reaches the server on the active endpoint of a client
    /// configuration, with the bindings and addresses that WcfTunnelController listens on.
    /// </summary>
    public class TunnelServiceAgent
    {
        private static readonly TunnelServiceAgent s_CurrentInstance = new TunnelServiceAgent();
        private readonly TraceManaged m_Trace = TraceManaged.GetTrace();

        public static TunnelServiceAgent CurrentInstance
        {
            get { return s_CurrentInstance; }
        }

        /// <summary>
        /// Calls CheckConnection of the server the client configuration names.
        /// </summary>
        /// <returns>The server's answer, 206 for no configuration, else the error codes of WcfTunnelController.Open.</returns>
        public int CheckConnection(Configuration client)
        {
            m_Trace.Trace(TraceState.MethodCall, ">> TunnelServiceAgent.CheckConnection");
            if (client == null)
            {
                m_Trace.Trace(TraceState.Error, "<< TunnelServiceAgent.CheckConnection no configuration");
                return 206;
            }

            // Declared outside the try so that the finally block can abort a factory even when
            // creating the channel or the call throws.
            ChannelFactory<ITunnelService> factory = null;
            int errorCode;
            try
            {
                factory = CreateChannelFactory(client);
                errorCode = factory.CreateChannel().CheckConnection();
                factory.Close();
            }
            catch (FileNotFoundException e)
            {
                m_Trace.Trace(TraceState.Error, "TunnelServiceAgent.CheckConnection <" + e.Message + ">");
                // A missing file or a bad argument while the factory is built counts as a
                // configuration problem and gives 206, the same as no configuration.
                errorCode = 206;
            }
            catch (ArgumentException e)
            {
                m_Trace.Trace(TraceState.Error, "TunnelServiceAgent.CheckConnection <" + e.Message + ">");
                errorCode = 206;
            }
            catch (RemoteDisableException e)
            {
                m_Trace.Trace(TraceState.Error, "TunnelServiceAgent.CheckConnection <" + e.Message + ">");
                // CreateChannelFactory throws this when no endpoint is active, giving 260.
                errorCode = 260;
            }
            catch (TimeoutException e)
            {
                m_Trace.Trace(TraceState.Error, "TunnelServiceAgent.CheckConnection <" + e.Message + ">");
                // TimeoutException is not a CommunicationException, so it needs its own handler to
                // get 219.
                errorCode = 219;
            }
            catch (SecurityTokenException e)
            {
                m_Trace.Trace(TraceState.Error, "TunnelServiceAgent.CheckConnection <" + e.Message + ">");
                // A rejected security token gives 261.
                errorCode = 261;
            }
            catch (CommunicationException e)
            {
                m_Trace.Trace(TraceState.Error, "TunnelServiceAgent.CheckConnection <" + e.Message + ">");
                var socket = e.InnerException as System.Net.Sockets.SocketException;
                // A socket error wrapped by WCF returns the socket's own ErrorCode, for example
                // 10061 for a refused connection; any other communication failure gives 262.
                errorCode = null != socket ? socket.ErrorCode : 262;
            }
            catch (System.Net.Sockets.SocketException e)
            {
                // Mono's net.tcp channel lets the socket's exception through unwrapped.
                m_Trace.Trace(TraceState.Error, "TunnelServiceAgent.CheckConnection <" + e.Message + ">");
                errorCode = e.ErrorCode;
            }
            catch (Exception e)
            {
                m_Trace.Trace(TraceState.Error, "TunnelServiceAgent.CheckConnection <" + e.Message + ">");
                // Exceptions that IsFatal names are rethrown with their stack; the finally block
                // still aborts the factory on the way out.
                if (e.IsFatal())
                {
                    throw;
                }

                // -1 marks any other failure, so it cannot be mistaken for the positive codes
                // above.
                errorCode = -1;
            }
            finally
            {
                if (factory != null)
                {
                    // Runs on every path, including after Close, so a factory left open or faulted
                    // by an exception is torn down without waiting.
                    factory.Abort();
                }
            }

            m_Trace.Trace(TraceState.MethodCall, "<< TunnelServiceAgent.CheckConnection return=" + errorCode);
            return errorCode;
        }

        /// <summary>
        /// Only the first active endpoint in the order TCP, HTTPS, Azure is used; endpoints active
        /// after it are ignored.
        /// </summary>
        private static ChannelFactory<ITunnelService> CreateChannelFactory(Configuration client)
        {
            var endPoints = client.EndPoints;
            if (endPoints.Tcp.Active)
            {
                // net.tcp without security to host:port/S7Tunnel. WCF requires MaxBufferSize to
                // equal MaxReceivedMessageSize for a buffered transfer, so both are 133118.
                return new ChannelFactory<ITunnelService>(
                    new NetTcpBinding(SecurityMode.None) { MaxBufferSize = 133118, MaxReceivedMessageSize = 133118L },
                    new EndpointAddress("net.tcp://" + endPoints.Tcp.HostName + ":" + endPoints.Tcp.Port + "/S7Tunnel"));
            }

            if (endPoints.Https.Active)
            {
                // HTTPS transport security, with the client authenticating by certificate; the
                // port is fixed at 443.
                var httpsBinding = new NetHttpsBinding(BasicHttpsSecurityMode.Transport)
                {
                    TransferMode = TransferMode.Buffered, MaxBufferSize = 133118, MaxReceivedMessageSize = 133118L
                };
                httpsBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
                var httpsFactory = new ChannelFactory<ITunnelService>(httpsBinding,
                    new EndpointAddress("https://" + endPoints.Https.Url + ":443/S7TunnelService/"));
                // The client certificate is looked up by thumbprint in LocalMachine\My, the store
                // where CertificateController puts the certificates it creates and imports.
                httpsFactory.Credentials.ClientCertificate.SetCertificate(StoreLocation.LocalMachine, StoreName.My,
                    X509FindType.FindByThumbprint, endPoints.Https.CertificateThumbprint);
                return httpsFactory;
            }

            if (endPoints.Azure.Active)
            {
                // Azure Service Bus relay: CreateServiceUri forms the sb address from the
                // namespace and path. The endpoint behaviour authenticates with a shared access
                // signature built from the configured key name and key value.
                var relayFactory = new ChannelFactory<ITunnelService>(
                    new Microsoft.ServiceBus.NetTcpRelayBinding { MaxBufferSize = 133118, MaxReceivedMessageSize = 133118L },
                    new EndpointAddress(Microsoft.ServiceBus.ServiceBusEnvironment.CreateServiceUri("sb", endPoints.Azure.ServiceNamespace, endPoints.Azure.ServicePath)));
                relayFactory.Endpoint.Behaviors.Add(new Microsoft.ServiceBus.TransportClientEndpointBehavior
                {
                    TokenProvider = Microsoft.ServiceBus.TokenProvider.CreateSharedAccessSignatureTokenProvider(
                        endPoints.Azure.SharedSecretProvider, endPoints.Azure.SharedSecretValue)
                });
                return relayFactory;
            }

            // Reached only when no endpoint is active; CheckConnection turns this into 260.
            throw new RemoteDisableException("No active channels found");
        }
    }
}
