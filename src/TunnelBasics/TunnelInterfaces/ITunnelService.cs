using System.ServiceModel;

namespace S7O.TunnelBasics.TunnelInterfaces
{
    /// <summary>
    /// The tunnel server's contract that remote tunnel clients reach.
    /// </summary>
    [ServiceContract]
    public interface ITunnelService
    {
        /// <summary>
        /// Answers 0 when the server is reachable.
        /// </summary>
        [OperationContract]
        int CheckConnection();
    }
}
