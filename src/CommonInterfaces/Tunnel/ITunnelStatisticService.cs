using System.ServiceModel;

namespace S7O.CommonInterfaces.Tunnel
{
    /// <summary>
    /// A local application reports the tunnel connection state (a ConnectionStateInfo) of its process.
    /// </summary>
    [ServiceContract]
    public interface ITunnelStatisticService
    {
        [OperationContract]
        int UpdateConnectionState(object connectionState);
    }
}
