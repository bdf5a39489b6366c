using System.ServiceModel;

namespace S7O.CommonInterfaces.Tunnel
{
    /// <summary>
    /// Configuration commands of local applications. ExecuteCommand answers at once and the result
    /// arrives as LastExecutedCommand of the next state notification; ExecuteSyncCommand returns it.
    /// </summary>
    [ServiceContract]
    public interface ITunnelConfigurationService
    {
        [OperationContract]
        int ExecuteCommand(Commands command, object data, int requestId);

        [OperationContract]
        int ExecuteSyncCommand(Commands command, object data);
    }
}
