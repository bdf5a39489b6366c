/*
 * Tests how the manager stores and guards mode switches. A valid client switch writes "2" and
 * switching back writes "0", and refused switches leave "0". A conflicting installation key forces
 * Local and makes switches fail with -276. The host exe's getstate and resetonuninstall commands
 * answer through exit codes.
 */
using System;
using Microsoft.Win32;
using S7O.CommonInterfaces.Tunnel;
using S7O.TunnelServiceHost;
using Xunit;

namespace S7O.Tests
{
    public class ModeTests : ManagerTest
    {
        /// <summary>
        /// The conflict test creates this key with a Version value and deletes the whole tree
        /// afterwards.
        /// </summary>
        private const string CONFLICT_KEY = @"SOFTWARE\Siemens\AUTSW\SIMATIC NET PC Software";

        [Fact]
        public void ClientModeWithValidConfigurationIsStored()
        {
            Assert.Equal(0, Config.ExecuteSyncCommand(Commands.ApplyNewClientConfigSync, TcpConfiguration("localhost", 4711)));
            Assert.Equal(0, Execute(Commands.ActivateClientMode, null).Result);
            Assert.Equal("2", StoredMode);
            Assert.Equal(0, Config.ExecuteSyncCommand(Commands.ActivateLocalModeSync, null));
            Assert.Equal("0", StoredMode);
        }

        [Fact]
        public void RefusedSwitchesKeepThePreviousMode()
        {
            // With no client configuration applied the switch is answered 206, and a configuration
            // with port 0 gets the same answer.
            Assert.Equal(206, Config.ExecuteSyncCommand(Commands.ActivateClientModeSync, null));
            Assert.Equal("0", StoredMode);

            Assert.Equal(0, Config.ExecuteSyncCommand(Commands.ApplyNewClientConfigSync, TcpConfiguration("localhost", 0)));
            Assert.Equal(206, Config.ExecuteSyncCommand(Commands.ActivateClientModeSync, null));
            Assert.Equal(0, Config.ExecuteSyncCommand(Commands.ApplyNewClientConfigSync, TcpConfiguration("localhost", 4711)));

            // Each variable is set to "5" on its own and cleared in finally, so a failing case
            // cannot leave it set for the next case or test.
            foreach (var variable in new[] { "ONLINE_TUNNEL_SWITCH_CHECK", "ONLINE_TUNNEL_SWITCH_ONOFF" })
            {
                Environment.SetEnvironmentVariable(variable, "5");
                try
                {
                    Assert.Equal(-270, Execute(Commands.ActivateClientMode, null).Result);
                    Assert.Equal("0", StoredMode);
                }
                finally
                {
                    Environment.SetEnvironmentVariable(variable, null);
                }
            }
        }

        [Fact]
        public void ConflictingInstallationForcesLocalAndRefusesEverySwitch()
        {
            StoreMode("2");
            Registry.LocalMachine.CreateSubKey(CONFLICT_KEY).SetValue("Version", "1.0");
            try
            {
                // A manager constructed once the conflict key exists turns the stored "2" into
                // "0"; the manager already running then answers both commands with -276.
                new S7DosTunnelManager();
                Assert.Equal("0", StoredMode);
                Assert.Equal(-276, Config.ExecuteSyncCommand(Commands.ActivateLocalModeSync, null));
                Assert.Equal(-276, Execute(Commands.ActivateServerMode, null).Result);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(CONFLICT_KEY);
            }
        }

        [Fact]
        public void GetstateAndResetonuninstallAnswerWithExitCodes()
        {
            // The first getstate reads the "0" stored by the fixture. After resetonuninstall,
            // getstate exits with 255, and once the whole key is gone, resetonuninstall also fails
            // with 255.
            Assert.Equal(0, RunHost("getstate"));
            Assert.Equal(0, RunHost("resetonuninstall"));
            Assert.Equal(255, RunHost("getstate")); // -1, as Linux sees it

            Registry.LocalMachine.DeleteSubKeyTree(MODE_KEY);
            Assert.Equal(255, RunHost("resetonuninstall"));
            Assert.Equal(0, RunHost("getstate")); // a missing key reads Local
        }
    }
}
