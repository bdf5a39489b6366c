using System.ServiceModel;
using S7O.CommonInterfaces.Tunnel;
using S7O.CommonServices.Tunnel;
using S7O.TunnelBasics.Trace;

namespace S7O.TunnelServices
{
    /// <summary>
    /// Local applications report the tunnel connection state of their process here.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class TunnelStatisticService : ITunnelStatisticService
    {
        private readonly TraceManaged m_Trace = TraceManaged.GetTrace();

        /// <summary>
        /// Replaces the entry of the same process in ActiveConnections or adds it, then publishes
        /// the state.
        /// </summary>
        /// <returns>0, or 206 when no ConnectionStateInfo is given.</returns>
        public int UpdateConnectionState(object connectionState)
        {
            var connectionInfo = connectionState as ConnectionStateInfo;
            if (connectionInfo == null)
            {
                m_Trace.Trace(TraceState.Error, "TunnelStatisticService.UpdateConnectionState no connection state");
                return 206;
            }

            lock (TunnelServiceState.Lock)
            {
                var connections = TunnelServiceState.Current.ActiveConnections;
                var index = connections.FindIndex(connection => connection.ProcessId == connectionInfo.ProcessId);
                if (index >= 0)
                {
                    connections[index] = connectionInfo;
                }
                else
                {
                    connections.Add(connectionInfo);
                }

                TunnelServiceState.NotifyStateChange();
            }

            return 0;
        }
    }
}
