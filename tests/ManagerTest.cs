/*
 * Base fixture for the manager tests. Each construction resets the stored registry mode, the
 * configuration folder and the shared static TunnelServiceState, then starts an S7DosTunnelManager
 * and opens WCF clients to its configuration, notification and statistic endpoints on loopback
 * ports 48731 to 48733. The fixture is itself the notification callback, so every published state
 * lands in States, where NextState and Execute pick the ones they wait for. Static helpers store
 * and read the mode, run the built host exe, build TCP configurations and capture trace output.
 * Parallel test runs are turned off for the assembly because every test shares the registry, the
 * folder, the static state and fixed ports.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using Microsoft.Win32;
using S7O.CommonInterfaces.Tunnel;
using S7O.CommonServices;
using S7O.CommonServices.Tunnel;
using S7O.TunnelServiceHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace S7O.Tests
{
    /// <summary>
    /// A started S7DosTunnelManager, as the service creates it, with clients of its local services
    /// on the loopback endpoints of the test configuration. Every test starts from Local mode, no
    /// stored configuration and a clean published state.
    /// </summary>
    public class ManagerTest : IDisposable, ITunnelStateNotificationCallback
    {
        /// <summary>
        /// HKLM key whose Simatic_SCPTunnelOn value holds the stored mode; these tests treat "0" as
        /// Local and "2" as Client.
        /// </summary>
        public const string MODE_KEY = @"SOFTWARE\Siemens\Shared Tools\S7DOS64";

        /// <summary>
        /// StateChanged fills this from the callback side and NextState drains it, so a blocking
        /// thread-safe queue is used; states that a filter rejects are consumed and lost.
        /// </summary>
        protected readonly BlockingCollection<TunnelServiceState> States = new BlockingCollection<TunnelServiceState>();
        protected readonly ITunnelConfigurationService Config;
        protected readonly ITunnelStatisticService Statistic;
        protected readonly ITunnelStateNotificationService Notification;
        internal S7DosTunnelManager Manager;

        public ManagerTest()
        {
            // The mode is reset before the manager starts so it begins in Local. CreateDirectory
            // runs before Delete so that Delete finds the folder even on a first run, where it
            // would otherwise throw.
            StoreMode("0");
            Directory.CreateDirectory(ConfigFolder);
            Directory.Delete(ConfigFolder, true);
            // TunnelServiceState.Current is static and outlives each manager, so its fields are
            // cleared under its lock; otherwise connections or the last command from one test
            // would leak into the next.
            lock (TunnelServiceState.Lock)
            {
                TunnelServiceState.Current.IsSimaticNetInstalled = false;
                TunnelServiceState.Current.ActiveConnections.Clear();
                TunnelServiceState.Current.LastExecutedCommand = null;
            }

            // The clients are built only after Start, because Subscribe is their first call and
            // needs the manager's hosts to be open.
            Manager = new S7DosTunnelManager();
            Manager.Start();
            Config = Channel<ITunnelConfigurationService>(ChannelFactoryFor<ITunnelConfigurationService>("48731/S7TunnelConfiguration"));
            Statistic = Channel<ITunnelStatisticService>(ChannelFactoryFor<ITunnelStatisticService>("48733/S7TunnelStatistic"));
            // A duplex client with this fixture as its InstanceContext, so each published state
            // calls StateChanged here once Subscribe has registered it.
            Notification = Channel<ITunnelStateNotificationService>(new DuplexChannelFactory<ITunnelStateNotificationService>(
                new InstanceContext(this), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:48732/S7TunnelNotification"));
            Notification.Subscribe();
        }

        /// <summary>
        /// Folder under common application data that holds the stored configuration; the
        /// constructor deletes it so each test starts without one.
        /// </summary>
        public static string ConfigFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "S7TunnelService"); }
        }

        /// <summary>
        /// Stores the mode as the setup of the online.dll would find it, creating the key.
        /// </summary>
        public static void StoreMode(string mode)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(MODE_KEY))
            {
                key.SetValue("Simatic_SCPTunnelOn", mode);
                key.Flush();
            }
        }

        /// <summary>
        /// Gives null if the value is missing, and throws if the whole key is missing, because
        /// OpenSubKey then returns null.
        /// </summary>
        public static string StoredMode
        {
            get { return (string)Registry.LocalMachine.OpenSubKey(MODE_KEY).GetValue("Simatic_SCPTunnelOn"); }
        }

        public void StateChanged(object state)
        {
            // The callback payload is typed object and is cast here, so any other payload type
            // throws on the callback call.
            States.Add((TunnelServiceState)state);
        }

        /// <summary>
        /// The next published state that fits, within ten seconds.
        /// </summary>
        protected TunnelServiceState NextState(Func<TunnelServiceState, bool> fits)
        {
            TunnelServiceState state;
            // Each TryTake waits up to ten seconds for one more state, so the total wait can
            // exceed ten seconds while non-matching states keep arriving.
            while (States.TryTake(out state, TimeSpan.FromSeconds(10)))
            {
                if (fits(state))
                {
                    return state;
                }
            }

            throw new TimeoutException("no such state published");
        }

        /// <summary>
        /// Runs an asynchronous command and gives what the next notification reports of it. The
        /// certificate commands report a response of their own, without the request's id.
        /// </summary>
        protected ConfigurationServiceResponse Execute(Commands command, object data)
        {
            // A random positive id separates this request's report from earlier reports of the
            // same command; id 0 is also accepted so that the certificate commands' own responses
            // match.
            var requestId = new Random().Next(1, int.MaxValue);
            Assert.Equal(0, Config.ExecuteCommand(command, data, requestId));
            return NextState(state => state.LastExecutedCommand != null && state.LastExecutedCommand.Command == command
                                      && (state.LastExecutedCommand.RequestId == requestId || state.LastExecutedCommand.RequestId == 0)).LastExecutedCommand;
        }

        /// <summary>
        /// Runs the built service exe under Mono with the arguments; gives its exit code as Linux
        /// sees it (the low 8 bits).
        /// </summary>
        public static int RunHost(params string[] arguments)
        {
            // Only the exe path is quoted; the arguments are joined with single spaces, and the
            // call blocks until the process exits.
            var startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TunnelServiceHost.exe") + "\" " + string.Join(" ", arguments))
            {
                UseShellExecute = false
            };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Sets only the host name and port, and every other configuration field keeps the value a
        /// new Configuration has; LicenceTests passes a null host name for the server side.
        /// </summary>
        public static Configuration TcpConfiguration(string hostName, int port)
        {
            var configuration = new Configuration();
            configuration.EndPoints.Tcp.HostName = hostName;
            configuration.EndPoints.Tcp.Port = port;
            return configuration;
        }

        private static ChannelFactory<T> ChannelFactoryFor<T>(string portAndPath)
        {
            return new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + portAndPath);
        }

        private static T Channel<T>(ChannelFactory<T> factory)
        {
            // Every operation ends up with a DataContractSerializerOperationBehavior that uses
            // TunnelServicesTypeResolver, adding a TunnelServicesSerializerOperationBehavior where
            // none exists, so object-typed payloads such as Configuration can be resolved.
            foreach (var operation in factory.Endpoint.Contract.Operations)
            {
                var behavior = operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
                if (behavior == null)
                {
                    behavior = new TunnelServicesSerializerOperationBehavior(operation);
                    operation.Behaviors.Add(behavior);
                }

                behavior.DataContractResolver = new TunnelServicesTypeResolver();
            }

            return factory.CreateChannel();
        }

        /// <summary>
        /// The trace lines written while the action runs.
        /// </summary>
        protected static List<string> TraceOf(Action action)
        {
            var recorder = new TraceRecorder();
            // The listener is added only while the action runs and is removed in finally, so an
            // assertion failing inside the action still restores Trace.Listeners.
            Trace.Listeners.Add(recorder);
            try
            {
                action();
            }
            finally
            {
                Trace.Listeners.Remove(recorder);
            }

            return recorder.Lines;
        }

        /// <summary>
        /// Write is routed to WriteLine so every fragment becomes a line of its own, and Lines is
        /// locked because trace output can come from service threads while the test thread reads.
        /// </summary>
        private class TraceRecorder : TraceListener
        {
            public readonly List<string> Lines = new List<string>();

            public override void Write(string message)
            {
                WriteLine(message);
            }

            public override void WriteLine(string message)
            {
                lock (Lines)
                {
                    Lines.Add(message);
                }
            }
        }

        /// <summary>
        /// The clients are aborted rather than closed, since Close can throw on a faulted channel;
        /// the manager is cleaned up last.
        /// </summary>
        public virtual void Dispose()
        {
            ((ICommunicationObject)Notification).Abort();
            ((ICommunicationObject)Config).Abort();
            ((ICommunicationObject)Statistic).Abort();
            Manager.CleanUp();
        }
    }
}
