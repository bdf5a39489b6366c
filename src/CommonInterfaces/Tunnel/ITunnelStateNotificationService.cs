using System.ServiceModel;

namespace S7O.CommonInterfaces.Tunnel
{
    /// <summary>
    /// Local applications subscribe here to hear every change of the tunnel service state.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ITunnelStateNotificationCallback))]
    public interface ITunnelStateNotificationService
    {
        [OperationContract]
        void Subscribe();

        [OperationContract]
        void Unsubscribe();
    }

    /// <summary>
    /// Callback of a subscriber; the state is a TunnelServiceState.
    /// </summary>
    public interface ITunnelStateNotificationCallback
    {
        [OperationContract(IsOneWay = true)]
        void StateChanged(object state);
    }
}
