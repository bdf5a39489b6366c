/*
 * Pushes the tunnel state to callback subscribers each time the shared TunnelServiceState raises
 * StateChanged. Subscribe and Unsubscribe key the callback channel by the caller's WCF session, so
 * a second Subscribe from the same session replaces the first channel. All access to the
 * subscriber map is under a lock on the map, while the callbacks themselves run outside that lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using S7O.CommonInterfaces.Tunnel;
using S7O.CommonServices.Tunnel;
using S7O.TunnelBasics.Trace;

namespace S7O.TunnelServices
{
    /// <summary>
    /// Keeps the callback channels of its subscribers, one a session, and sends them
    /// TunnelServiceState.Current on every StateChanged. A channel that fails is dropped.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class TunnelStateNotificationService : ITunnelStateNotificationService
    {
        private readonly Dictionary<string, ITunnelStateNotificationCallback> m_Subscribers = new Dictionary<string, ITunnelStateNotificationCallback>();
        private readonly TraceManaged m_Trace = TraceManaged.GetTrace();

        public TunnelStateNotificationService()
        {
            // The handler is attached to a static event, so each instance stays reachable from
            // TunnelServiceState and is notified from then on.
            TunnelServiceState.StateChanged += OnStateChanged;
        }

        public void Subscribe()
        {
            var context = OperationContext.Current;
            lock (m_Subscribers)
            {
                m_Subscribers[context.SessionId] = context.GetCallbackChannel<ITunnelStateNotificationCallback>();
            }
        }

        public void Unsubscribe()
        {
            lock (m_Subscribers)
            {
                m_Subscribers.Remove(OperationContext.Current.SessionId);
            }
        }

        /// <summary>
        /// Runs under TunnelServiceState.Lock, as NotifyStateChange is called.
        /// </summary>
        private void OnStateChanged(object sender, EventArgs e)
        {
            KeyValuePair<string, ITunnelStateNotificationCallback>[] subscribers;
            lock (m_Subscribers)
            {
                // Working on a copy lets slow or failing callbacks run without holding the map's
                // lock, so Subscribe and Unsubscribe are not blocked by them and the loop is
                // unaffected by removals.
                subscribers = m_Subscribers.ToArray();
            }

            foreach (var subscriber in subscribers)
            {
                try
                {
                    subscriber.Value.StateChanged(TunnelServiceState.Current);
                }
                catch (Exception exception)
                {
                    m_Trace.Trace(TraceState.Error, "TunnelStateNotificationService.OnStateChanged subscriber dropped <" + exception.Message + ">");
                    lock (m_Subscribers)
                    {
                        // Removal is by session key; Remove does nothing if that session has
                        // already unsubscribed.
                        m_Subscribers.Remove(subscriber.Key);
                    }
                }
            }
        }
    }
}
