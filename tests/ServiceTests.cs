/*
 * Drives the service the way its users run it: the built host exe under Mono, with the sc tool on
 * the PATH keeping its files in a per-test folder named by SC_SERVICES. The tests check exit codes
 * and those files across install, uninstall, start, stop and an unknown command. One test instead
 * subclasses S7TunnelService to call OnStart, OnPowerEvent and OnStop directly. The constructor
 * sets up the folder and stores Local mode, and Dispose force-uninstalls and clears the variable,
 * so a failed test leaves nothing registered.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using S7O.CommonInterfaces.Tunnel;
using S7O.CommonServices.Tunnel;
using S7O.TunnelServiceHost;
using Xunit;

namespace S7O.Tests
{
    /// <summary>
    /// The service as its users run it: the built exe under Mono, with the stand-in sc on the PATH
    /// (as the README's test command sets it). Exit codes are as Linux sees them (low 8 bits).
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private const string SERVICE = "S7DOS SCP Remote";
        /// <summary>
        /// A new Guid per test instance gives each test its own folder of registered services, so
        /// leftovers from another test cannot collide.
        /// </summary>
        private readonly string m_Services = Path.Combine(Path.GetTempPath(), "sc-services-" + Guid.NewGuid());

        public ServiceTests()
        {
            Environment.SetEnvironmentVariable("SC_SERVICES", m_Services);
            ManagerTest.StoreMode("0");
        }

        [Fact]
        public void InstallAndUninstallRegisterAndRemoveTheService()
        {
            Assert.Equal(0, ManagerTest.RunHost("install"));
            Assert.True(File.Exists(Path.Combine(m_Services, SERVICE, "binPath")));
            // Codes above 255 are compared by their low byte: 1073 & 255 is 49 for a second
            // install without force, and 1060 & 255 is 36 for uninstalling twice.
            Assert.Equal(1073 & 255, ManagerTest.RunHost("install"));
            Assert.Equal(0, ManagerTest.RunHost("install", "force"));
            Assert.Equal(0, ManagerTest.RunHost("uninstall"));
            Assert.False(Directory.Exists(Path.Combine(m_Services, SERVICE)));
            Assert.Equal(1060 & 255, ManagerTest.RunHost("uninstall"));
        }

        [Fact]
        public void StartedServiceAnswersUntilStopped()
        {
            Assert.Equal(0, ManagerTest.RunHost("install"));
            Assert.Equal(0, ManagerTest.RunHost("start"));
            // The lock file holds the running service's process id, which is read so the test can
            // later check that the process is gone.
            var pid = int.Parse(File.ReadAllText(Path.Combine(m_Services, SERVICE, "lock")).Trim());
            // Starting again while the service runs exits with 1056 & 255, which is 32; stopping
            // twice exits with 1062 & 255, which is 38.
            Assert.Equal(1056 & 255, ManagerTest.RunHost("start"));
            Assert.Equal(0, AnswerOfTheRunningService());

            Assert.Equal(0, ManagerTest.RunHost("stop"));
            // GetProcessById throws ArgumentException when no process has that id, so this shows
            // that stop ended the service process.
            Assert.Throws<ArgumentException>(() => System.Diagnostics.Process.GetProcessById(pid));
            Assert.Equal(1062 & 255, ManagerTest.RunHost("stop"));

            // The service is started again so the next line checks that uninstall with force
            // succeeds while it runs and removes its folder.
            Assert.Equal(0, ManagerTest.RunHost("start"));
            Assert.Equal(0, ManagerTest.RunHost("uninstall", "force"));
            Assert.False(Directory.Exists(Path.Combine(m_Services, SERVICE)));
        }

        [Fact]
        public void UnknownCommandExits206()
        {
            Assert.Equal(206, ManagerTest.RunHost("restart"));
        }

        [Fact]
        public void SuspendTurnsStoredClientModeIntoLocal()
        {
            ManagerTest.StoreMode("2");
            var service = new ServiceUnderControl();
            service.Start();
            try
            {
                lock (TunnelServiceState.Lock)
                {
                    // A connection with process id 1 is added so the test can see suspension clear
                    // it.
                    TunnelServiceState.Current.ActiveConnections.Add(new ConnectionStateInfo { ProcessId = 1 });
                }

                // OnPowerEvent answers Suspend with true; afterwards the stored "2" reads "0", the
                // state is Suspended, and both connections and endpoints are empty.
                Assert.True(service.PowerEvent(PowerBroadcastStatus.Suspend));
                Assert.Equal("0", ManagerTest.StoredMode);
                lock (TunnelServiceState.Lock)
                {
                    Assert.Equal(Modes.Suspended, TunnelServiceState.Current.Mode);
                    Assert.Empty(TunnelServiceState.Current.ActiveConnections);
                    Assert.Empty(TunnelServiceState.Current.ActiveEndpoints);
                }
            }
            finally
            {
                // OnStop runs in finally so what OnStart opened is shut down even when an
                // assertion fails.
                service.End();
            }
        }

        /// <summary>
        /// What the running service answers to a synchronous command, once its hosts are open.
        /// </summary>
        private static int AnswerOfTheRunningService()
        {
            // Tries up to 50 times, 200 ms apart (about ten seconds in all), because the host
            // process opens its endpoints some time after start returns; the filter lets the
            // exception from the 50th attempt propagate.
            for (var attempt = 1; ; attempt++)
            {
                var factory = new ChannelFactory<ITunnelConfigurationService>(new NetTcpBinding(SecurityMode.None),
                                                                              "net.tcp://localhost:48731/S7TunnelConfiguration");
                try
                {
                    return factory.CreateChannel().ExecuteSyncCommand(Commands.ActivateLocalModeSync, null);
                }
                catch (Exception) when (attempt < 50)
                {
                    Thread.Sleep(200);
                }
                finally
                {
                    // Each attempt builds its own factory and aborts it, so a failed attempt never
                    // leaves a faulted channel for the next one.
                    factory.Abort();
                }
            }
        }

        /// <summary>
        /// Calls the service class as the service control manager does.
        /// </summary>
        private class ServiceUnderControl : S7TunnelService
        {
            public ServiceUnderControl()
                : base(SERVICE)
            {
            }

            public void Start()
            {
                OnStart(new string[0]);
            }

            public bool PowerEvent(PowerBroadcastStatus status)
            {
                return OnPowerEvent(status);
            }

            public void End()
            {
                OnStop();
            }
        }

        public void Dispose()
        {
            ManagerTest.RunHost("uninstall", "force");
            Environment.SetEnvironmentVariable("SC_SERVICES", null);
        }
    }
}
