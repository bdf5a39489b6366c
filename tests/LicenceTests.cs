/*
 * Checks how a refused licence shapes mode switches. A direct licence check is answered with the
 * refusal. A server switch from client mode ends in Local mode with the licence released. A server
 * switch without an active TCP endpoint fails before any licence grant is traced. Stopping the
 * manager releases the licence. Each test reads trace lines, the stored registry mode and the
 * published states of the manager that ManagerTest starts.
 */
using S7O.CommonInterfaces.Tunnel;
using S7O.CommonServices.Tunnel;
using Xunit;

namespace S7O.Tests
{
    /// <summary>
    /// The licence manager's stand-in refuses every command with 13.
    /// </summary>
    public class LicenceTests : ManagerTest
    {
        /// <summary>
        /// Result code these tests expect for a refusal, both as a synchronous return value and in
        /// the asynchronous notification.
        /// </summary>
        private const int REFUSED = 13;

        [Fact]
        public void CheckLicenceAnswersTheRefusal()
        {
            Assert.Equal(REFUSED, Execute(Commands.CheckLicence, null).Result);
        }

        [Fact]
        public void ServerModeFallsBackToLocalWhenTheLicenceIsRefused()
        {
            // Both configurations are applied first so client mode can be reached: the server side
            // has no host name, and the client side points at localhost on the same port 4714.
            Assert.Equal(0, Config.ExecuteSyncCommand(Commands.ApplyNewServerConfigSync, TcpConfiguration(null, 4714)));
            Assert.Equal(0, Config.ExecuteSyncCommand(Commands.ApplyNewClientConfigSync, TcpConfiguration("localhost", 4714)));
            Assert.Equal(0, Config.ExecuteSyncCommand(Commands.ActivateClientModeSync, null));
            Assert.Equal(Modes.Client, NextState(state => true).Mode);
            // The switch runs inside TraceOf so the licence release that follows the refusal shows
            // up in the captured lines.
            var trace = TraceOf(() => Assert.Equal(REFUSED, Config.ExecuteSyncCommand(Commands.ActivateServerModeSync, null)));
            Assert.Contains(trace, line => line.Contains("ReleaseLicence"));
            // The refusal does not keep client mode: the stored value is back to "0", and the next
            // published state shows Local.
            Assert.Equal("0", StoredMode);
            Assert.Equal(Modes.Local, NextState(state => true).Mode);

            Assert.Equal(REFUSED, Execute(Commands.ActivateServerMode, null).Result);
            Assert.Equal("0", StoredMode);
        }

        [Fact]
        public void ServerModeWithoutActiveEndpointIsRefusedBeforeTheLicence()
        {
            var configuration = new Configuration();
            configuration.EndPoints.Tcp.Active = false;
            Assert.Equal(0, Config.ExecuteSyncCommand(Commands.ApplyNewServerConfigSync, configuration));
            // With the TCP endpoint inactive the switch is answered 260, and no GrantLicence line
            // is traced.
            var trace = TraceOf(() => Assert.Equal(260, Config.ExecuteSyncCommand(Commands.ActivateServerModeSync, null)));
            Assert.DoesNotContain(trace, line => line.Contains("GrantLicence"));
        }

        [Fact]
        public void ClosingTheTunnelControllerReleasesTheLicence()
        {
            Assert.Contains(TraceOf(() => Manager.Stop()), line => line.Contains("ReleaseLicence"));
        }
    }
}
