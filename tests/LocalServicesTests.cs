/*
 * Drives the manager's local WCF services through the clients of ManagerTest. It covers the
 * configuration service's asynchronous and synchronous command paths, the notification service
 * with a broken subscriber and an unsubscribed one, and the statistic service's connection reports
 * in client mode. Results arrive either as return values or as states collected by the
 * notification callback, so tests call NextState after each command that publishes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using S7O.CommonInterfaces.Tunnel;
using S7O.CommonServices.Tunnel;
using Xunit;

namespace S7O.Tests
{
    public class LocalServicesTests : ManagerTest
    {
        [Fact]
        public void AsynchronousCommandIsAnsweredAtOnceAndReportedToSubscribers()
        {
            // ExecuteCommand only returns 0 for acceptance; the command's own result comes later
            // in LastExecutedCommand, carrying the request id 7 given here.
            Assert.Equal(0, Config.ExecuteCommand(Commands.ReadServerConfig, null, 7));
            var reported = NextState(state => state.LastExecutedCommand != null).LastExecutedCommand;
            Assert.Equal(7, reported.RequestId);
            Assert.Equal(Commands.ReadServerConfig, reported.Command);
            Assert.Equal(0, reported.Result);
            Assert.NotEqual(default(DateTimeOffset), reported.TimeStamp);

            // ActivateLocalModeSync sent on the asynchronous path is reported with 263, and
            // ReadClientConfig sent on the synchronous path below gets the same code.
            Assert.Equal(263, Execute(Commands.ActivateLocalModeSync, null).Result);
        }

        [Fact]
        public void SynchronousCommandReturnsItsResult()
        {
            Assert.Equal(0, Config.ExecuteSyncCommand(Commands.ActivateLocalModeSync, null));
            Assert.Equal(Modes.Local, NextState(state => true).Mode);
            Assert.Equal(263, Config.ExecuteSyncCommand(Commands.ReadClientConfig, null));
        }

        [Fact]
        public void FailedSubscriberIsDroppedAndUnsubscribedOneHearsNothing()
        {
            // A second subscriber on the same endpoint is aborted right after subscribing, so the
            // next publish cannot reach it.
            var failing = new DuplexChannelFactory<ITunnelStateNotificationService>(new InstanceContext(this),
                new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:48732/S7TunnelNotification").CreateChannel();
            failing.Subscribe();
            ((ICommunicationObject)failing).Abort();

            // The mode switch publishes a state, and the trace must show the broken subscriber
            // dropped; NextState then drains the state this fixture's own callback still received.
            var trace = TraceOf(() => Assert.Equal(0, Config.ExecuteSyncCommand(Commands.ActivateLocalModeSync, null)));
            Assert.Contains(trace, line => line.Contains("subscriber dropped"));
            NextState(state => true);

            // After unsubscribing, a further switch must not reach the callback: TryTake waits two
            // seconds and must come back empty.
            Notification.Unsubscribe();
            Assert.Equal(0, Config.ExecuteSyncCommand(Commands.ActivateLocalModeSync, null));
            TunnelServiceState state2;
            Assert.False(States.TryTake(out state2, TimeSpan.FromSeconds(2)));
        }

        [Fact]
        public void ReportedConnectionsOfEndedProcessesAreDroppedInClientMode()
        {
            Assert.Equal(0, Config.ExecuteSyncCommand(Commands.ApplyNewClientConfigSync, TcpConfiguration("localhost", 4711)));
            Assert.Equal(0, Config.ExecuteSyncCommand(Commands.ActivateClientModeSync, null));
            // Starts a short-lived process and waits for it to end, so its id is reported for a
            // process that is no longer running.
            var ended = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            ended.WaitForExit();
            var self = Process.GetCurrentProcess();

            Assert.Equal(0, Statistic.UpdateConnectionState(new ConnectionStateInfo { ProcessId = ended.Id, ProcessName = "true", OpenHandlesExists = true }));
            Assert.Equal(0, Statistic.UpdateConnectionState(new ConnectionStateInfo { ProcessId = self.Id, ProcessName = self.ProcessName, OpenHandlesExists = true }));
            // Waits for a state that lists this test process and not the ended one; Assert.Single
            // then shows the live entry is the only one left.
            var alive = NextState(state => state.ActiveConnections.Any(connection => connection.ProcessId == self.Id)
                                           && state.ActiveConnections.All(connection => connection.ProcessId != ended.Id)).ActiveConnections;
            Assert.Equal(self.Id, Assert.Single(alive).ProcessId);

            // Reporting OpenHandlesExists false for the live process updates its entry rather than
            // removing it, and a null report is answered with 206.
            Assert.Equal(0, Statistic.UpdateConnectionState(new ConnectionStateInfo { ProcessId = self.Id, ProcessName = self.ProcessName, OpenHandlesExists = false }));
            Assert.False(Assert.Single(NextState(state => !state.ActiveConnections[0].OpenHandlesExists).ActiveConnections).OpenHandlesExists);
            Assert.Equal(206, Statistic.UpdateConnectionState(null));
        }
    }
}
