/*
 * Defines the tunnel configuration as a data-contract tree: Configuration holds EndPoints and
 * SystemConfiguration, and EndPoints holds one object per endpoint kind. The constructors create
 * every child, so a new Configuration has no null branches. DataContractSerializer does not run
 * these constructors when it reads a tree, so a member absent from the XML stays null, false or 0
 * there. ConfigurationController stores the tree, and TunnelServiceAgent picks its endpoint from
 * it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace S7O.CommonServices.Tunnel
{
    /// <summary>
    /// Tunnel configuration. A server configuration tells what to listen on, a client configuration
    /// which remote server to reach. The constructors set the defaults.
    /// </summary>
    [DataContract]
    public class Configuration
    {
        public Configuration()
        {
            EndPoints = new EndPoints();
            System = new SystemConfiguration();
        }

        [DataMember]
        public EndPoints EndPoints { get; set; }

        [DataMember]
        public SystemConfiguration System { get; set; }
    }

    [DataContract]
    public class EndPoints
    {
        public EndPoints()
        {
            Tcp = new TcpEndPoint();
            Https = new HttpsEndPoint();
            Azure = new AzureEndPoint();
        }

        [DataMember]
        public TcpEndPoint Tcp { get; set; }

        [DataMember]
        public HttpsEndPoint Https { get; set; }

        [DataMember]
        public AzureEndPoint Azure { get; set; }
    }

    [DataContract]
    public class TcpEndPoint
    {
        public TcpEndPoint()
        {
            // TCP is on by default, and TunnelServiceAgent tries TCP before HTTPS and Azure, so a
            // new client configuration uses TCP even when another endpoint is also activated.
            Active = true;
        }

        [DataMember]
        public bool Active { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public int Port { get; set; }
    }

    [DataContract]
    public class HttpsEndPoint
    {
        [DataMember]
        public bool Active { get; set; }

        [DataMember]
        public string CertificateThumbprint { get; set; }

        [DataMember]
        public string Url { get; set; }
    }

    [DataContract]
    public class AzureEndPoint
    {
        [DataMember]
        public bool Active { get; set; }

        [DataMember]
        public string ServiceNamespace { get; set; }

        [DataMember]
        public string ServicePath { get; set; }

        [DataMember]
        public string SharedSecretProvider { get; set; }

        [DataMember]
        public string SharedSecretValue { get; set; }
    }

    [DataContract]
    public class SystemConfiguration
    {
        public SystemConfiguration()
        {
            ThumbprintsAuthUsers = new List<string>();
            // A new configuration gets three retries; one read from XML without this member gets
            // 0.
            FaultReconnectRetries = 3;
        }

        /// <summary>
        /// Thumbprints of the certificates (or their issuers) of the HTTPS clients that are trusted.
        /// </summary>
        [DataMember]
        public List<string> ThumbprintsAuthUsers { get; set; }

        [DataMember]
        public int FaultReconnectRetries { get; set; }
    }
}
