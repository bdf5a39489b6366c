using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using System.Threading.Tasks;
using S7O.CommonInterfaces.Tunnel;
using S7O.CommonServices;
using S7O.TunnelBasics.Trace;
using S7O.TunnelServices;

namespace S7O.TunnelServiceHost
{
	/// <summary>
	/// Hosts the tunnel state notification service on a local named pipe and rebuilds the host
	/// after it faults.
	/// </summary>
	class WcfNotificationController
    {
        private ServiceHost m_ServiceHost;
        private readonly TraceManaged m_Trace;
        private readonly Type m_Contract;
        private readonly string m_Address;
        private volatile bool m_IsClosed;

        public WcfNotificationController()
            : this(typeof(ITunnelStateNotificationService), "net.pipe://localhost/S7TunnelNotification")
        {
        }

        /// <summary>
        /// The other local services are hosted the same way, each on its own pipe.
        /// </summary>
        protected WcfNotificationController(Type contract, string address)
        {
            m_Trace = TraceManaged.GetTrace();
            m_Contract = contract;
            m_Address = address;
        }

        protected virtual object CreateServiceInstance()
        {
            return new TunnelStateNotificationService();
        }

        private void CreateHost()
        {
            // One service instance is passed to the host, so every call goes to that same object.
            var instance = CreateServiceInstance();
            m_ServiceHost = new ServiceHost(instance);

            m_ServiceHost.AddServiceEndpoint(m_Contract, new NetNamedPipeBinding(), new Uri(m_Address));

            // Get the contract description 
            ContractDescription contract = m_ServiceHost.Description.Endpoints[0].Contract;

            // find the DataContractSerializerOperationBehavor 
            foreach (OperationDescription operation in contract.Operations)
            {
                DataContractSerializerOperationBehavior dataContractBehavior =
                    operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
                if (dataContractBehavior == null) // does not exist already (under Mono)
                {
                    dataContractBehavior = new TunnelServicesSerializerOperationBehavior(operation);
                    operation.Behaviors.Add(dataContractBehavior);
                }

                // Every operation gets the custom resolver so tunnel service types can cross the
                // pipe; the serializer behaviour is added first if it is absent.
                dataContractBehavior.DataContractResolver = new TunnelServicesTypeResolver();
            }

            // Register an event handler for the fault event on the ServiceHost
            m_ServiceHost.Faulted += OnServiceHostFaulted;
        }

		public void Open()
		{
            m_IsClosed = false;
            if (m_ServiceHost == null)
            {
                m_Trace.Trace(1, "WcfNotificationController.Open ServiceHost is null. create a new");
                CreateHost();
            }
            // Guards against CreateHost having left the field null.
            if (m_ServiceHost != null)
            {
                m_Trace.Trace(1, "WcfNotificationController.Open ServiceHost open service");
                m_ServiceHost.Open();
            }
		}

	    public void Close()
		{
            // A restart that is still waiting sees this and creates no host.
            m_IsClosed = true;
			if (m_ServiceHost != null)
			{
                switch (m_ServiceHost.State)
				{
					case CommunicationState.Created:
					case CommunicationState.Opening:
					case CommunicationState.Opened:
						m_ServiceHost.Close();
						break;
					case CommunicationState.Closing:
					case CommunicationState.Closed:
						break;
					case CommunicationState.Faulted:
						// A faulted host cannot be closed cleanly, so it is aborted instead.
						m_ServiceHost.Abort();
						break;
                    default:
                        throw new ArgumentOutOfRangeException();
				}

                // Unhooking before dropping the reference stops a later fault on this host from
                // triggering a restart.
                m_ServiceHost.Faulted -= OnServiceHostFaulted;
                m_ServiceHost = null;
			}
		}

        // If the service host faults then the 
        // communication object cannot be used for further communication
        // Therefore, create a new ServiceHost
        void OnServiceHostFaulted(object sender, EventArgs e)
        {
            // Clearing the field first keeps Close from acting on the faulted host while the
            // restart is pending. The restart unhooks and aborts that host, so its listener is
            // released; it does so on its own thread, because Mono throws when a host leaves the
            // Faulted state inside its Faulted event.
            var faultedHost = (ServiceHost)sender;
            m_ServiceHost = null;
            Task.Run(() =>
            {
                faultedHost.Faulted -= OnServiceHostFaulted;
                faultedHost.Abort();
                m_Trace.Trace(1, "WcfNotificationController.OnServiceHostFaulted - Service faulted, trying to restart.");
                // Waits five seconds before rebuilding, so repeated faults restart at most that
                // often.
                Thread.Sleep(5000);
                if (m_IsClosed)
                {
                    return;
                }
                // Open would also create a host when the field is null; creating here first means
                // Open only opens it.
                CreateHost();
                Open();
            });
        }
	}
}
