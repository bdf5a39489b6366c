/*
 * Hosts the tunnel service over WCF on up to three endpoint kinds (net.tcp, a Service Bus relay
 * and HTTPS), chosen by a server configuration that is read once in the constructor. Open closes
 * any earlier host, gets a licence, builds a ServiceHost around one shared TunnelService instance,
 * opens it and records the active endpoint kinds in TunnelServiceState. Failures become integer
 * error codes and raise OpenServerFailed. Close tears the host down according to its communication
 * state, disposes the service instance and releases the licence. Outside test mode, a faulted host
 * is reopened on a worker thread until the configured retry count is reached.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IdentityModel.Tokens;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using S7O.CommonInterfaces;
using S7O.CommonInterfaces.Tunnel;
using S7O.CommonServices;
using S7O.CommonServices.Tunnel;
using S7O.TunnelBasics;
using S7O.TunnelBasics.Alm;
using S7O.TunnelBasics.Certificates;
using S7O.TunnelBasics.Trace;
using S7O.TunnelBasics.TunnelInterfaces;
using S7O.TunnelServices;
using System.Threading.Tasks;
using S7O.TunnelBasics.Config;
using Configuration = S7O.CommonServices.Tunnel.Configuration;
using SecurityTokenException = System.IdentityModel.Tokens.SecurityTokenException;

namespace S7O.TunnelServiceHost
{
    /// <summary>
    /// all logic for the WCFTunnel service host controller. Host can be started and a finally closed. 
    /// Configuration reading is also here. 
    /// Service can be share by other communication partner. So only on close can the singelton instance be cleared.
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    internal class WcfTunnelController
    {
        #region member variables

        /// <summary>
        /// WCF Server side object
        /// </summary>
        private ServiceHost m_ServiceHost;

        /// <summary>
        /// Trace reference
        /// </summary>
        private readonly TraceManaged m_Trace;

        /// <summary>
        /// host configuration in wcf format
        /// </summary>
        private readonly Configuration m_Configuration;

        /// <summary>
        /// is use in test mode or real 
        /// </summary>
        private readonly bool m_IsTestMode;

        /// <summary>
        /// counter of failed service openings
        /// </summary>
        private int m_FailedOpenRequest;

        #endregion member variables

        #region forward events to host

        /// <summary>
        /// notify, that opening the service failed! This can happen, if there is already another service on this PC active. At the moment, only one instance on one PC possible
        /// </summary>
        public event EventHandler OpenServerFailed;

        #endregion forward events to host

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="isTestMode">test mode, the service is not reopened after a fault</param>
        public WcfTunnelController(bool isTestMode)
        {
            // The flag is read only by OnServiceHostFaulted: in test mode a fault is traced but
            // the host is not reopened.
            m_IsTestMode = isTestMode;
            m_Trace = TraceManaged.GetTrace();

// read configuration
            try
            {
                // A null result and any exception both fall back to a default Configuration, so
                // m_Configuration is never null after construction.
                m_Configuration = ConfigurationController.Instance.ReadServerConfig();
                if (null == m_Configuration)
                {
                    m_Trace.Trace(TraceState.Error, "WcfTunnelController ctor ReadServerConfig failed. use defaults");
                    m_Configuration = new Configuration();
                }
            }
            catch (Exception e)
            {
                m_Trace.Trace(TraceState.Error, "WcfTunnelController ctor <" + e.Message + ">");
                m_Trace.Trace(TraceState.Error, "WcfTunnelController ctor use empty configuration");
                m_Configuration = new Configuration();
            }

            // Runs for loaded and default configurations alike, so a host name in the
            // configuration is always replaced by the local DNS name in the net.tcp address.
            m_Configuration.EndPoints.Tcp.HostName = Dns.GetHostName();
        }



        /// <summary>
        /// open service. Open, Close and the restart after a fault run one at a time.
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public int Open()
        {
            // Synchronized locks on this instance, and Close uses the same lock. The call to Close
            // below re-enters the lock it already holds, and a restart started by
            // OnServiceHostFaulted waits until this call returns.
            m_Trace.Trace(TraceState.MethodCall, ">> WcfTunnelController.Open");
            int errorCode;
// create host, valid create return 0
            try
            {
                // Closing first disposes the previous host and releases its licence before
                // CreateWcfTunnelServiceHost asks for a new one. This lets Open be called again on
                // a running or faulted host.
                Close();
                errorCode = CreateWcfTunnelServiceHost();
            }
            catch (FileNotFoundException e)
            {
                m_Trace.Trace(TraceState.Error, "WcfTunnelController.Open <" + e.Message + ">");
                // Only Open maps FileNotFoundException to 206. In Test it reaches the general
                // catch and yields -1.
                errorCode = 206;
            }
            catch (ArgumentException e)
            {
                m_Trace.Trace(TraceState.Error, "WcfTunnelController.Open <" + e.Message + ">");
                errorCode = 206;
            }
            catch (RemoteDisableException e)
            {
                m_Trace.Trace(TraceState.Error, "WcfTunnelController.Open <" + e.Message + ">");
                errorCode = 260;
            }
            catch (TimeoutException e)
            {
                m_Trace.Trace(TraceState.Error, "WcfTunnelController.Open <" + e.Message + ">");
                errorCode = 219;
            }
            catch (SecurityTokenException e)
            {
                m_Trace.Trace(TraceState.Error, "WcfTunnelController.Open <" + e.Message + ">");
                errorCode = 261; // authentification error
            }
            catch (CommunicationException e)
            {
                m_Trace.Trace(TraceState.Error, "WcfTunnelController.Open <" + e.Message + ">");

// no active network found
                var socket = e.InnerException as System.Net.Sockets.SocketException;
                // If a socket error lies under the communication failure, its native error code
                // becomes the return value; otherwise 262 is returned.
                errorCode = null != socket ? socket.ErrorCode : 262;
            }
            catch (Exception e)
            {
                m_Trace.Trace(TraceState.Error, "WcfTunnelController.Open <" + e.Message + ">");

                // Fatal exceptions, as judged by IsFatal, propagate to the caller; all others
                // become -1.
                if (e.IsFatal())
                {
                    throw;
                }

                errorCode = -1; // connect() other
            }

            // A nonzero code can come from a caught exception or be returned by
            // CreateWcfTunnelServiceHost itself, for example a GrantLicence or BindCertificate
            // result. In that case the host is never opened.
            if (errorCode != 0)
            {
                m_Trace.Trace(TraceState.Error, "<< WcfTunnelController.Open CreateWcfTunnelServiceHost failed. WCFService cold not be created. No communcation possible. Not possible to use this PC as server. Set mode to Local!!!");

// notify!
                if (OpenServerFailed != null)
                {
                    // Raised with null event args, and on a pool thread when Open runs through
                    // OpenAsync or a fault restart.
                    OpenServerFailed(this, null);
                }

                return errorCode;
            }

            // When this second stage fails, errorCode becomes -1 but OpenServerFailed is not
            // raised and TunnelServiceState keeps its previous endpoints.
            try
            {
// open and service available
                m_ServiceHost.Open();
                // The list is cleared and rebuilt under TunnelServiceState.Lock, so other readers
                // never see a half-filled list. It names the configured endpoint kinds, each of
                // which was added to the host just opened.
                lock (TunnelServiceState.Lock)
                {
                    var serviceState = TunnelServiceState.Current;
                    serviceState.ActiveEndpoints.Clear();
                    if (m_Configuration.EndPoints.Tcp.Active)
                    {
                        serviceState.ActiveEndpoints.Add(EndpointTypes.Tcp);
                    }

                    if (m_Configuration.EndPoints.Https.Active)
                    {
                        serviceState.ActiveEndpoints.Add(EndpointTypes.Https);
                    }

                    if (m_Configuration.EndPoints.Azure.Active)
                    {
                        serviceState.ActiveEndpoints.Add(EndpointTypes.Azure);
                    }   
                }
                
            }
            catch (Exception e)
            {
                m_Trace.Trace(TraceState.Error, "WcfTunnelController.Open <" + e.Message + ">");

                if (e.IsFatal())
                {
                    throw;
                }

                errorCode = -1; // other exception
            }

            m_Trace.Trace(TraceState.MethodCall, "<< WcfTunnelController.Open");
            // Returns 0 only when both the host creation and ServiceHost.Open succeeded.
            return errorCode;
        }

        /// <summary>
        /// Fire-and-forget: the error code from Open is dropped, so the caller learns of failure
        /// only through OpenServerFailed and the trace.
        /// </summary>
        public void OpenAsync()
        {
            Task.Run(() => Open());
        }

        /// <summary>
        /// Checks whether the configured host can be built and opened, then always closes it again.
        /// It returns the same error codes as Open but does not raise OpenServerFailed, does not
        /// update TunnelServiceState and does not close a host first.
        /// </summary>
        public int Test()
        {
            m_Trace.Trace(TraceState.MethodCall, ">> WcfTunnelController.Test ");

            var errorCode = 0;

// create host, valid create return 0
            try
            {
                // The host is opened only when creation returned 0; a licence or certificate error
                // code is returned as it stands.
                errorCode = CreateWcfTunnelServiceHost();

                if (errorCode == 0)
                {
                    m_ServiceHost.Open();
                }
            }
            catch (ArgumentException e)
            {
                m_Trace.Trace(TraceState.Error, "WcfTunnelController.Test <" + e.Message + ">");
                errorCode = 206;
            }
            catch (RemoteDisableException e)
            {
                m_Trace.Trace(TraceState.Error, "WcfTunnelController.Test <" + e.Message + ">");
                errorCode = 260;
            }
            catch (TimeoutException e)
            {
                m_Trace.Trace(TraceState.Error, "WcfTunnelController.Test <" + e.Message + ">");
                errorCode = 219;
            }
            catch (SecurityTokenException e)
            {
                m_Trace.Trace(TraceState.Error, "WcfTunnelController.Test <" + e.Message + ">");
                errorCode = 261;
            }
            catch (CommunicationException e)
            {
                m_Trace.Trace(TraceState.Error, "WcfTunnelController.Test <" + e.Message + ">");
                var socket = e.InnerException as System.Net.Sockets.SocketException;
                errorCode = null != socket ? socket.ErrorCode : 262;
            }
            catch (Exception e)
            {
                m_Trace.Trace(TraceState.Error, "WcfTunnelController.Test <" + e.Message + ">");
                errorCode = -1; // connect() other
            }
            finally
            {
// close opened service
                Close();
                // After a successful Close, m_ServiceHost is null, so this runs only when Close
                // failed before it could clear the field.
                if (null != m_ServiceHost)
                {
                    ((TunnelService) (m_ServiceHost.SingletonInstance)).Dispose();
                }
            }

            m_Trace.Trace(TraceState.MethodCall, "<< WcfTunnelController.Test return=" + errorCode);

            return errorCode;
        }

        /// <summary>
        /// close service and release singelton instance
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Close()
        {
            // m_ServiceHost is null before the first creation and after a successful close. In
            // that case only the licence release below runs.
            if (null != m_ServiceHost)
            {
                try
                {
                    // Example: a faulted host goes to Abort, an opened one to Close, and one
                    // already closing or closed is left alone. An unexpected state throws, which
                    // the catch below traces.
                    switch (m_ServiceHost.State)
                    {
                        case CommunicationState.Created:
                        case CommunicationState.Opening:
                        case CommunicationState.Opened:
                            m_ServiceHost.Close();
                            break;

                        case CommunicationState.Closing:
                        case CommunicationState.Closed:
                            break;

                        // A faulted communication object cannot be closed gracefully in WCF, so it
                        // is aborted.
                        case CommunicationState.Faulted:
                            m_ServiceHost.Abort();
                            break;

                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    // Removing the handlers after Close or Abort still lets OnServiceHostClosed
                    // trace the close. Removing them keeps the discarded host from calling back
                    // into this controller.
                    m_ServiceHost.Closed -= OnServiceHostClosed;
                    m_ServiceHost.Faulted -= OnServiceHostFaulted;
                    m_ServiceHost.UnknownMessageReceived -= OnServiceHostUnknownMessageReceived;
                    ((TunnelService) (m_ServiceHost.SingletonInstance)).Dispose();
                    // This is reached only when every step above succeeded. If any step throws,
                    // the field keeps the old host, and the next Close tries again.
                    m_ServiceHost = null;
                }
                catch (Exception e)
                {
                    m_Trace.Trace(TraceState.Error, "WcfTunnelController.Close <" + e.Message + ">");

                    if (e.IsFatal())
                    {
                        throw;
                    }
                }
            }

            // release license manager
            var lm = new AlmClient();
            // Runs on every Close, even when no host existed, so the leading Close in each Open
            // releases the licence before CreateWcfTunnelServiceHost asks for one again.
            lm.ReleaseLicence("<?xml version=\"1.0\" encoding=\"UTF-16LE\" ?><free LANGUAGE_ID=\"1031\"        MODUL_ID=\"TIACLD\"        VERSION=\"0100\"");
        }

        /// <summary>
        /// create new wcf host from configuration
        /// </summary>
        /// <returns></returns>
        private int CreateWcfTunnelServiceHost()
        {
            m_Trace.Trace(TraceState.MethodCall, ">> WcfTunnelController.CreateWcfTunnelServiceHost");
// try to get licence
            var ret = new AlmClient().GrantLicence("<?xml version=\"1.0\" encoding=\"UTF-16LE\" ?><grant LANGUAGE_ID=\"1031\"        MODUL_ID=\"TIACLD\"        VERSION=\"0100\"        COUNT=\"0\"        LOGON_STATION=\"\"        USER_SID=\"\"        USER_NAME=\"\"        PARAMETER=\"0x4013\"");
            // A refused licence is returned as the error code before any host is built, so
            // m_ServiceHost stays as Close left it.
            if (ret != 0)
            {
                m_Trace.Trace(TraceState.Error, "<< WcfTunnelController.CreateWcfTunnelServiceHost GrantLicence failed=" + ret);
                return ret;
            }

            var service = new TunnelService();
            // The ServiceHost(object) constructor hosts this one instance for every call and every
            // endpoint. This is why Close and Test dispose SingletonInstance.
            m_ServiceHost = new ServiceHost(service);

            Uri uri;

// Tcp binding--------------------
            if (m_Configuration.EndPoints.Tcp.Active)
            {
                m_Trace.Trace(TraceState.Error, "WcfTunnelController.CreateWcfTunnelServiceHost tcp on net.tcp://" + m_Configuration.EndPoints.Tcp.HostName + ":" + m_Configuration.EndPoints.Tcp.Port + "/S7Tunnel");
                m_ServiceHost.AddServiceEndpoint(typeof(ITunnelService),
                                                 new NetTcpBinding(SecurityMode.None)
                                                 {
                                                     MaxBufferSize = 133118, MaxReceivedMessageSize = 133118L
                                                 },
                                                 new Uri("net.tcp://" + m_Configuration.EndPoints.Tcp.HostName + ":" + m_Configuration.EndPoints.Tcp.Port + "/S7Tunnel"));
            }

// netrelay binding
            if (m_Configuration.EndPoints.Azure.Active)
            {
                // The relay URI is built from the "sb" scheme and the configured service namespace
                // and path.
                uri = Microsoft.ServiceBus.ServiceBusEnvironment.CreateServiceUri("sb", m_Configuration.EndPoints.Azure.ServiceNamespace, m_Configuration.EndPoints.Azure.ServicePath);
                m_Trace.Trace(TraceState.Error, "WcfTunnelController.CreateWcfTunnelServiceHost azure on " + uri);
                // The endpoint behavior authenticates this host to the relay with a shared access
                // signature token built from the configured key name and key value.
                m_ServiceHost.AddServiceEndpoint(typeof(ITunnelService),
                                                 new Microsoft.ServiceBus.NetTcpRelayBinding
                                                 {
                                                     MaxBufferSize = 133118, MaxReceivedMessageSize = 133118L
                                                 },
                                                 uri).Behaviors.Add(new Microsoft.ServiceBus.TransportClientEndpointBehavior {TokenProvider = Microsoft.ServiceBus.TokenProvider.CreateSharedAccessSignatureTokenProvider(m_Configuration.EndPoints.Azure.SharedSecretProvider, m_Configuration.EndPoints.Azure.SharedSecretValue)});
            }

// https ---------------------------------------
            if (m_Configuration.EndPoints.Https.Active)
            {
                ret = AddHttpsEndpoint();
                if (ret != 0)
                {
                    // Returns with the host already built but not fully configured; Open then
                    // reports this code, and the next Close disposes the host.
                    return ret;
                }
            }
            // Example: with Tcp, Azure and Https all inactive, no endpoint exists. The exception
            // thrown here is mapped by Open and Test to 260.
            if (m_ServiceHost.Description.Endpoints == null || m_ServiceHost.Description.Endpoints.Count == 0)
            {
                m_Trace.Trace(TraceState.Error, "<< WcfTunnelController.CreateWcfTunnelServiceHost no channels found. throw exception");
                throw new RemoteDisableException("No active channels found");
            }

// Use the new command set 
            foreach (var endpoint in m_ServiceHost.Description.Endpoints)
            {
                // Every operation of every endpoint's contract gets the same serializer setup,
                // whichever binding the endpoint uses.
                var contract = endpoint.Contract;
                foreach (var operationDescription in contract.Operations)
                {
                    // If WCF has already attached a DataContractSerializerOperationBehavior, it is
                    // reused; otherwise TunnelServicesSerializerOperationBehavior is added in its
                    // place.
                    var dataContractBehavior = operationDescription.Behaviors.Find<System.ServiceModel.Description.DataContractSerializerOperationBehavior>();
                    if (dataContractBehavior == null)
                    {
                        dataContractBehavior = new TunnelServicesSerializerOperationBehavior(operationDescription);
                        operationDescription.Behaviors.Add(dataContractBehavior);
                    }

                    // The resolver is set on the reused behavior and on the added one alike.
                    dataContractBehavior.DataContractResolver = new TunnelServicesTypeResolver();
                }
            }

// register events: opened for startup finished event
            m_ServiceHost.Opened += OnServiceHostOpened;
            // Handlers are attached only after every endpoint is configured, so an early return or
            // throw leaves the host without them. Close unsubscribes them either way.
            m_ServiceHost.Closed += OnServiceHostClosed;
            m_ServiceHost.Faulted += OnServiceHostFaulted;
            m_ServiceHost.UnknownMessageReceived += OnServiceHostUnknownMessageReceived;

            m_Trace.Trace(TraceState.MethodCall, "<< WcfTunnelController.CreateWcfTunnelServiceHost");
            // Zero is the only success value and tells Open and Test to go on and open the host.
            return 0;
        }

        /// <summary>
        /// Adds the HTTPS endpoint. It stands apart because Mono lacks ServiceHost.Authentication: a
        /// method that names it cannot be compiled there.
        /// </summary>
        private int AddHttpsEndpoint()
        {
// bind certificate
            var certificateController = new CertificateController();
            // The certificate with the configured thumbprint in the LocalMachine My store is bound
            // through CertificateController. A nonzero result is returned unchanged and stops
            // endpoint creation.
            var ret = certificateController.BindCertificate(m_Configuration.EndPoints.Https.CertificateThumbprint, System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, System.Security.Cryptography.X509Certificates.StoreName.My);
            if (ret != 0)
            {
                m_Trace.Trace(TraceState.Error, "<< WcfTunnelController.CreateWcfTunnelServiceHost BindCertificate failed=" + ret);
                return ret;
            }

            // Only the host part comes from configuration; port 443 and the /S7TunnelService/ path
            // are fixed.
            var uri = new Uri("https://" + m_Configuration.EndPoints.Https.Url + ":443/S7TunnelService/");
            m_Trace.Trace(TraceState.Error, "WcfTunnelController.CreateWcfTunnelServiceHost https on " + uri);
            // The maximum receive timeout keeps idle sessions on this endpoint from being dropped
            // by the binding's receive timeout.
            var httpsBinding = new NetHttpsBinding(BasicHttpsSecurityMode.Transport)
            {
                ReceiveTimeout = TimeSpan.MaxValue, TransferMode = TransferMode.Buffered, MaxBufferSize = 133118, MaxReceivedMessageSize = 133118L
            };

            // Clients must present a certificate at the transport level. That certificate is the
            // one checked by the validator set below.
            httpsBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;

// certificate
            m_ServiceHost.AddServiceEndpoint(typeof(ITunnelService), httpsBinding, uri);

            m_ServiceHost.Credentials.ServiceCertificate.SetCertificate(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint, m_Configuration.EndPoints.Https.CertificateThumbprint);
            // With Custom mode, client certificates are accepted or rejected by
            // ClientCertificateValidator, which gets the configured ThumbprintsAuthUsers list.
            m_ServiceHost.Credentials.ClientCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.Custom;
            m_ServiceHost.Credentials.ClientCertificate.Authentication.CustomCertificateValidator = new ClientCertificateValidator(m_Configuration.System.ThumbprintsAuthUsers, m_Trace);
            m_ServiceHost.Credentials.ClientCertificate.Authentication.TrustedStoreLocation = System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine;
            m_ServiceHost.Credentials.ClientCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
            // HTTP-level authentication is anonymous, so client identity on this endpoint rests on
            // the transport client certificate.
            m_ServiceHost.Authentication.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
            return 0;
        }

        private void OnServiceHostOpened(object sender, EventArgs e)
        {
            // Resetting on each successful open makes FaultReconnectRetries count consecutive
            // faults, not faults over the whole lifetime.
            m_FailedOpenRequest = 0;
            m_Trace.Trace(TraceState.Error, "WcfTunnelController service opened and ready");
        }

        private void OnServiceHostUnknownMessageReceived(object sender, UnknownMessageReceivedEventArgs e)
        {
            m_Trace.Trace(TraceState.Error, String.Format("WcfTunnelController service received unknown message {0}", e.Message));
        }

        private void OnServiceHostFaulted(object sender, EventArgs e)
        {
            // Example with FaultReconnectRetries = 3 and no successful open in between: faults one
            // and two start a reopen, and the third raises OpenServerFailed with no further
            // reopen.
            if (!m_IsTestMode)
            {
// try to restart service
                m_FailedOpenRequest++;
                if (m_FailedOpenRequest >= m_Configuration.System.FaultReconnectRetries)
                {
                    m_Trace.Trace(TraceState.Error, "WcfTunnelController max count of retries = " + m_Configuration.System.FaultReconnectRetries + " reached. Not possible to use this PC as server. Set mode to Local!!!");

// notify
                    if (OpenServerFailed != null)
                    {
                        OpenServerFailed(this, null);
                    }
                }
                else
                {
                    m_Trace.Trace(TraceState.Error, "WcfTunnelController service faulted. Open again");

                    // The reopen runs on a pool thread. Open waits for the instance lock, aborts
                    // the faulted host through its leading Close, then builds a new one.
                    Task.Run(()=>Open());
                }
            }
            else
            {
                m_Trace.Trace(TraceState.Error, "WcfTunnelController service faulted.");
            }
        }

        private void OnServiceHostClosed(object sender, EventArgs e)
        {
            // Also reached when Close or Abort ends a host, because the handler is removed only
            // after those calls.
            m_Trace.Trace(TraceState.Error, "WcfTunnelController service closed.");
        }
    }
}
