/*
 * Receives commands from local applications over WCF as one shared instance whose calls may run in
 * parallel. Asynchronous commands are wrapped with their request id into a response object and
 * handed to NewCommand listeners on a thread-pool task, so the caller gets only an acceptance
 * code. Synchronous apply commands pass the decision maker delegate and are then written through
 * ConfigurationController, while all other synchronous commands go to the sync executor delegate.
 */
using System;
using System.ServiceModel;
using System.Threading.Tasks;
using S7O.CommonInterfaces.Tunnel;
using S7O.CommonServices.Tunnel;
using S7O.TunnelBasics.Config;
using S7O.TunnelBasics.Trace;

namespace S7O.TunnelServices
{
    /// <summary>
    /// Takes the commands of local applications. An asynchronous command is raised as NewCommand on
    /// a worker and answered with 0 at once; a synchronous one is answered with its result.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class TunnelConfigurationService : ITunnelConfigurationService
    {
        private readonly Func<Commands, int> m_DecisionMaker4SyncCommand;
        private readonly Func<Commands, int> m_SyncExecutor;
        private readonly TraceManaged m_Trace = TraceManaged.GetTrace();

        public event EventHandler<NewCommandEventArgs> NewCommand;

        public TunnelConfigurationService(Func<Commands, int> decisionMaker4SyncCommand, Func<Commands, int> syncExecutor)
        {
            m_DecisionMaker4SyncCommand = decisionMaker4SyncCommand;
            m_SyncExecutor = syncExecutor;
        }

        public int ExecuteCommand(Commands command, object data, int requestId)
        {
            m_Trace.Trace(TraceState.MethodCall, "TunnelConfigurationService.ExecuteCommand " + command + " request " + requestId);
            // The request id travels with the command and data so the listener can tell which call
            // the command belongs to.
            var args = new NewCommandEventArgs
            {
                Command = new ConfigurationServiceResponse { Command = command, Data = data, RequestId = requestId }
            };
            // The returned 0 only means the command was queued. The handler runs afterwards on the
            // task and NewCommand is read there, so with no listener at that moment nothing
            // further happens.
            Task.Run(() =>
            {
                var handler = NewCommand;
                if (handler != null)
                {
                    handler(this, args);
                }
            });
            return 0;
        }

        /// <summary>
        /// ApplyNewClientConfigSync and ApplyNewServerConfigSync store the data once the decision
        /// maker allows it; every other command goes to the sync executor.
        /// </summary>
        public int ExecuteSyncCommand(Commands command, object data)
        {
            m_Trace.Trace(TraceState.MethodCall, ">> TunnelConfigurationService.ExecuteSyncCommand " + command);
            int result;
            if (command == Commands.ApplyNewClientConfigSync || command == Commands.ApplyNewServerConfigSync)
            {
                // A nonzero answer from the decision maker is returned as it is and nothing is
                // written; data that is not a Configuration reaches the write call as null.
                result = m_DecisionMaker4SyncCommand(command);
                if (result == 0)
                {
                    result = command == Commands.ApplyNewClientConfigSync
                        ? ConfigurationController.Instance.WriteClientConfig(data as Configuration)
                        : ConfigurationController.Instance.WriteServerConfig(data as Configuration);
                }
            }
            else
            {
                result = m_SyncExecutor(command);
            }

            m_Trace.Trace(TraceState.MethodCall, "<< TunnelConfigurationService.ExecuteSyncCommand result=" + result);
            return result;
        }
    }
}
