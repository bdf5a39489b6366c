/*
 * Gives each service instance it creates the two synchronous command delegates passed to its
 * constructor. It forwards that instance's NewCommand events to its own subscribers with itself as
 * the sender, so listeners see one source.
 */
using System;
using S7O.CommonInterfaces.Tunnel;
using S7O.CommonServices.Tunnel;
using S7O.TunnelServices;

namespace S7O.TunnelServiceHost
{
    /// <summary>
    /// Hosts the configuration service on a local named pipe, as WcfNotificationController hosts
    /// the notification service, and hands its asynchronous commands on as NewCommand.
    /// </summary>
    class WcfConfigController : WcfNotificationController
    {
        private readonly Func<Commands, int> m_DecisionMaker4SyncCommand;
        private readonly Func<Commands, int> m_SyncExecutor;

        public event EventHandler<NewCommandEventArgs> NewCommand;

        public WcfConfigController(Func<Commands, int> decisionMaker4SyncCommand, Func<Commands, int> syncExecutor)
            : base(typeof(ITunnelConfigurationService), "net.pipe://localhost/S7TunnelConfiguration")
        {
            m_DecisionMaker4SyncCommand = decisionMaker4SyncCommand;
            m_SyncExecutor = syncExecutor;
        }

        protected override object CreateServiceInstance()
        {
            var service = new TunnelConfigurationService(m_DecisionMaker4SyncCommand, m_SyncExecutor);
            // The lambda reads NewCommand when the event is raised, so handlers added to this
            // controller after the instance was created are still reached; copying it to a local
            // first means a handler removed in between cannot leave a null to call.
            service.NewCommand += (sender, args) =>
            {
                var handler = NewCommand;
                if (handler != null)
                {
                    handler(this, args);
                }
            };
            return service;
        }
    }
}
