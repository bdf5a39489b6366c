/*
 * Keeps a single process-wide state object for the tunnel service and an event that publishes it.
 * Handlers get that same live instance as sender, not a snapshot, so a handler that keeps it sees
 * later changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using S7O.CommonInterfaces.Tunnel;

namespace S7O.CommonServices.Tunnel
{
    /// <summary>
    /// The published state of the tunnel service. Current is read and changed under Lock, and
    /// NotifyStateChange, also called under Lock, hands it to every StateChanged handler.
    /// </summary>
    [DataContract]
    public class TunnelServiceState
    {
        public static readonly object Lock = new object();

        /// <summary>
        /// Created once and readonly, so Current always returns this object; changes are made to
        /// its members in place.
        /// </summary>
        private static readonly TunnelServiceState s_Current = new TunnelServiceState();

        public static event EventHandler StateChanged;

        public TunnelServiceState()
        {
            ActiveEndpoints = new List<EndpointTypes>();
            ActiveConnections = new List<ConnectionStateInfo>();
        }

        public static TunnelServiceState Current
        {
            get { return s_Current; }
        }

        public static void NotifyStateChange()
        {
            // Copying the delegate first means that a handler removed between the check and the
            // call cannot leave a null invocation.
            var handler = StateChanged;
            if (handler != null)
            {
                handler(s_Current, EventArgs.Empty);
            }
        }

        [DataMember]
        public Modes Mode { get; set; }

        [DataMember]
        public bool IsSimaticNetInstalled { get; set; }

        [DataMember]
        public bool IsTunnelActive { get; set; }

        [DataMember]
        public List<EndpointTypes> ActiveEndpoints { get; set; }

        [DataMember]
        public List<ConnectionStateInfo> ActiveConnections { get; set; }

        [DataMember]
        public Configuration UsedConfiguration { get; set; }

        [DataMember]
        public ConfigurationServiceResponse LastExecutedCommand { get; set; }

        public void ResetActiveConnectionsList()
        {
            // Clears the existing list in place, so references to ActiveConnections stay valid.
            ActiveConnections.Clear();
        }
    }
}
