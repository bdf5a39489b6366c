using System;
using System.ServiceModel;
using S7O.TunnelBasics.Trace;
using S7O.TunnelBasics.TunnelInterfaces;

namespace S7O.TunnelServices
{
    /// <summary>
    /// The tunnel server's service, hosted by WcfTunnelController in Server mode.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class TunnelService : ITunnelService, IDisposable
    {
        private readonly TraceManaged m_Trace = TraceManaged.GetTrace();

        public int CheckConnection()
        {
            m_Trace.Trace(TraceState.MethodCall, "TunnelService.CheckConnection");
            return 0;
        }

        /// <summary>
        /// The service holds no connection of its own yet, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
            m_Trace.Trace(TraceState.MethodCall, "TunnelService.Dispose");
        }
    }
}
