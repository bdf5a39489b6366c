using S7O.CommonInterfaces.Tunnel;
using S7O.TunnelServices;

namespace S7O.TunnelServiceHost
{
    /// <summary>
    /// Hosts the connection statistic service on a local named pipe, as WcfNotificationController
    /// hosts the notification service.
    /// </summary>
    class WcfStatisticController : WcfNotificationController
    {
        public WcfStatisticController()
            : base(typeof(ITunnelStatisticService), "net.pipe://localhost/S7TunnelStatistic")
        {
        }

        protected override object CreateServiceInstance()
        {
            return new TunnelStatisticService();
        }
    }
}
