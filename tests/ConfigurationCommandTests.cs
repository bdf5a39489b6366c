/*
 * Checks that client and server configurations applied through the manager's asynchronous and
 * synchronous commands are stored and read back. It also checks that a client apply is refused
 * once client mode has been activated, and that an apply with no configuration is refused.
 */
using S7O.CommonInterfaces.Tunnel;
using S7O.CommonServices.Tunnel;
using Xunit;

namespace S7O.Tests
{
    public class ConfigurationCommandTests : ManagerTest
    {
        [Fact]
        public void AppliedClientConfigurationIsReadBack()
        {
            Assert.Null(Execute(Commands.ReadClientConfig, null).Data);
            Assert.Equal(0, Execute(Commands.ApplyNewClientConfig, TcpConfiguration("first", 4711)).Result);
            // The second apply replaces the first, so only host second and port 4712 are read
            // back.
            Assert.Equal(0, Execute(Commands.ApplyNewClientConfig, TcpConfiguration("second", 4712)).Result);

            var read = Assert.IsType<Configuration>(Execute(Commands.ReadClientConfig, null).Data);
            Assert.Equal("second", read.EndPoints.Tcp.HostName);
            Assert.Equal(4712, read.EndPoints.Tcp.Port);
        }

        [Fact]
        public void AppliedServerConfigurationIsReadBack()
        {
            // This server configuration has no host name and is still accepted.
            Assert.Equal(0, Config.ExecuteSyncCommand(Commands.ApplyNewServerConfigSync, TcpConfiguration(null, 4713)));

            var read = Assert.IsType<Configuration>(Execute(Commands.ReadServerConfig, null).Data);
            Assert.Equal(4713, read.EndPoints.Tcp.Port);
        }

        [Fact]
        public void ConfigurationOfTheStoredModeOrNoneIsRefused()
        {
            Assert.Equal(0, Config.ExecuteSyncCommand(Commands.ApplyNewClientConfigSync, TcpConfiguration("first", 4711)));
            Assert.Equal(0, Config.ExecuteSyncCommand(Commands.ActivateClientModeSync, null));
            // Once client mode is activated, both the asynchronous and the synchronous client
            // apply give -271, and the stored host stays first.
            Assert.Equal(-271, Execute(Commands.ApplyNewClientConfig, TcpConfiguration("second", 4712)).Result);
            Assert.Equal(-271, Config.ExecuteSyncCommand(Commands.ApplyNewClientConfigSync, TcpConfiguration("second", 4712)));
            Assert.Equal("first", ((Configuration)Execute(Commands.ReadClientConfig, null).Data).EndPoints.Tcp.HostName);

            Assert.Equal(206, Execute(Commands.ApplyNewServerConfig, null).Result);
            Assert.Equal(206, Config.ExecuteSyncCommand(Commands.ApplyNewServerConfigSync, null));
        }
    }
}
