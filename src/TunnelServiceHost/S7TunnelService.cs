/*
 * Runs as a Windows service that creates and starts a new tunnel manager on each start, cleans it
 * up on stop and passes suspend notices to it.
 */
using System.ServiceProcess;

namespace S7O.TunnelServiceHost
{
    /// <summary>
    /// The service: it runs the tunnel manager from start to stop.
    /// </summary>
    class S7TunnelService : ServiceBase
    {
        private S7DosTunnelManager m_TunnelManager;

        public S7TunnelService(string name)
        {
            ServiceName = name;
            // Without this flag the service control manager does not deliver power events to
            // OnPowerEvent.
            CanHandlePowerEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            m_TunnelManager = new S7DosTunnelManager();
            m_TunnelManager.Start();
        }

        protected override void OnStop()
        {
            m_TunnelManager.CleanUp();
            m_TunnelManager = null;
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            if (powerStatus == PowerBroadcastStatus.Suspend)
            {
                m_TunnelManager.HandleOnPowerEvent();
            }

            // Only Suspend reaches the manager; true is returned for every status.
            return true;
        }
    }
}
