/*
 * Runs the control side of the tunnel service. It hosts the statistic, notification, configuration
 * and tunnel WCF controllers. It keeps the tunnel mode in step across a registry value, the
 * in-memory field and the shared TunnelServiceState, and executes commands from the configuration
 * controller. Commands arrive either as NewCommand events handled by OnNewCommandReceived, or as
 * sync commands routed through the DecisionMaker4SyncCommand and SyncExecutor delegates; both
 * paths reach SetTunnelMode for mode switches. The expected order is construction, Start, then
 * Stop or CleanUp. Meanwhile a five-second timer drops client connections whose owning process is
 * gone, and HandleOnPowerEvent marks the state Suspended.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Linq;
using S7O.CommonInterfaces.Tunnel;
using S7O.CommonServices.Tunnel;
using S7O.ServiceAgents;
using S7O.TunnelBasics;
using S7O.TunnelBasics.Alm;
using S7O.TunnelBasics.Certificates;
using S7O.TunnelBasics.Config;
using S7O.TunnelBasics.Trace;
using S7O.TunnelServices;
using Microsoft.Win32;

namespace S7O.TunnelServiceHost
{
    /// <summary>
    /// Every change to shared status goes through TunnelServiceState.Current under
    /// TunnelServiceState.Lock and ends with NotifyStateChange, so observers see mode, connections
    /// and the last command consistently.
    /// </summary>
    public class S7DosTunnelManager
    {
        /// <summary>
        /// Receives the commands; it is built with the two sync delegates and raises NewCommand for
        /// everything else.
        /// </summary>
        private WcfConfigController m_ConfigController = null;
        private WcfNotificationController m_NotificationController = null;
        private WcfStatisticController m_StatisticController = null;
        /// <summary>
        /// Replaced, not reopened, whenever the server host must change (mode switch, rollback, new
        /// server configuration), so the field can hold a fresh unopened controller or null between
        /// switches.
        /// </summary>
        private WcfTunnelController m_TunnelController = null;
        /// <summary>
        /// Kept as one delegate instance so the same handler can be attached to each replacement
        /// WcfTunnelController created in this class.
        /// </summary>
        private readonly EventHandler m_TunnelControllerOpenServerFailedHandler;

        private readonly TraceManaged m_Trace = null;

        /// <summary>
        /// In-memory copy of the mode last applied; the registry value is written first and this
        /// field follows, and TunnelServiceState.Mode is updated from it.
        /// </summary>
        private Modes m_CurrentTunnelMode = Modes.Local;
        /// <summary>
        /// Serializes SetTunnelMode calls; it is always taken before TunnelServiceState.Lock when
        /// both are held, never the other way round.
        /// </summary>
        private readonly object m_LockInstance = new object();
        private readonly CertificateController m_CertificateController = new CertificateController();
        /// <summary>
        /// Created in Start and disposed and nulled in Stop, so it exists only while the manager
        /// runs.
        /// </summary>
        private System.Timers.Timer m_TimerApplicationAlive = null;

        public S7DosTunnelManager()
        {
            // The configuration controller receives the decision and execution delegates for sync
            // commands; how it calls them is up to WcfConfigController.
            m_ConfigController = new WcfConfigController(DecisionMaker4SyncCommand, SyncExecutor);
            m_NotificationController = new WcfNotificationController();
            m_StatisticController = new WcfStatisticController();

            m_ConfigController.NewCommand += OnNewCommandReceived;

            // Built unopened here; Start opens it only when the stored mode is Server.
            m_TunnelController = new WcfTunnelController(false);
            m_TunnelControllerOpenServerFailedHandler = OnTunnelControllerOpenServerFailed;
            m_TunnelController.OpenServerFailed += m_TunnelControllerOpenServerFailedHandler;

            m_Trace = TraceManaged.GetTrace();

            // When this registry value exists at all, the registry mode is forced to Local and
            // IsSimaticNetInstalled is set, which makes every later SetTunnelMode call return
            // -276.
            if (Registry.GetValue(
              @"HKEY_LOCAL_MACHINE\SOFTWARE\Siemens\AUTSW\SIMATIC NET PC Software", "Version", null) != null)
            {
                m_Trace.Trace(1,
                    "S7DosTunnelManager.CTOR ERROR simatic net dvd installed. no tunnel possible! write local to registry");
                WriteNewModeToRegistry(Modes.Local);

                lock (TunnelServiceState.Lock)
                {
                    TunnelServiceState.Current.IsSimaticNetInstalled = true;
                }
            }

            // Read after the forced write above, so a successful forced Local write becomes the
            // starting mode; otherwise the stored mode is used as is.
            m_CurrentTunnelMode = GetTunnelModeFromRegistry();

            lock (TunnelServiceState.Lock)
            {
                var currentState = TunnelServiceState.Current;
                currentState.Mode = m_CurrentTunnelMode;
            }
        }

        /// <summary>
        /// Opens each host in its own try block so that one failing controller does not keep the
        /// others or the timer from starting; failures are only traced.
        /// </summary>
        internal void Start()
        {
            try
            {
                m_StatisticController.Open();
            }
            catch (Exception exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.Start WcfConfigService <" + exception.Message + ">");
            }

            try
            {
                m_NotificationController.Open();
            }
            catch (Exception exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.Start WcfNotificationService <" + exception.Message + ">");
            }

            try
            {
                m_ConfigController.Open();
            }
            catch (Exception exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.Start WcfConfigService <" + exception.Message + ">");
            }

            // The tunnel host is started only in Server mode and via OpenAsync, so Start does not
            // wait for it; this catch sees only exceptions thrown synchronously by the call
            // itself.
            if (m_CurrentTunnelMode == Modes.Server)
            {
                try
                {
                    m_TunnelController.OpenAsync();
                }
                catch (Exception exception)
                {
                    m_Trace.Trace(1, "S7DosTunnelManager.Start WcfTunnelService<" + exception.Message + ">");
                }
            }

            // System.Timers.Timer raises Elapsed on a thread-pool thread every 5000 ms once
            // Enabled is set, so the handler runs concurrently with command handling and relies on
            // TunnelServiceState.Lock.
            m_TimerApplicationAlive = new System.Timers.Timer();
            m_TimerApplicationAlive.Interval = 5000;
            m_TimerApplicationAlive.Elapsed += OnTimerApplicationAliveElapsed;
            m_TimerApplicationAlive.Enabled = true;
        }

        /// <summary>
        /// Mirrors Start: each close is isolated so one failure does not stop the rest, and the
        /// timer is stopped before disposal so no further Elapsed calls are queued.
        /// </summary>
        internal void Stop()
        {
            try
            {
                m_StatisticController.Close();
            }
            catch (Exception exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.Stop WcfStatisticController <" + exception.Message + ">");
            }
            try
            {
                m_ConfigController.Close();
            }
            catch (Exception exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.Stop WcfConfigService <" + exception.Message + ">");
            }

            try
            {
                m_NotificationController.Close();
            }
            catch (Exception exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.Stop WcfNotificationService <" + exception.Message + ">");
            }

            try
            {
                m_TunnelController.Close();
            }
            catch (Exception exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.Stop WcfTunnelService <" + exception.Message + ">");
            }

            try
            {
                // The null check and the nulling make a second Stop call skip the timer part.
                if (m_TimerApplicationAlive != null)
                {
                    m_TimerApplicationAlive.Stop();
                    m_TimerApplicationAlive.Dispose();
                    m_TimerApplicationAlive = null;
                }
            }
            catch (Exception exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.Stop TimerApplicationAlive <" + exception.Message + ">");
            }
        }

        /// <summary>
        /// After Stop, the controller references are dropped.
        /// </summary>
        internal void CleanUp()
        {
            Stop();
            m_StatisticController = null;
            m_ConfigController = null;
            m_NotificationController = null;
            m_TunnelController = null;
        }

        /// <summary>
        /// Only acts in Client mode. Under the state lock it checks every active connection that
        /// still has open handles: the connection stays if a process with its id exists and has the
        /// recorded name. Otherwise, whether the id is free, reused by another program, or the
        /// process has exited, the connection is queued for removal.
        /// </summary>
        private void OnTimerApplicationAliveElapsed(object sender, System.Timers.ElapsedEventArgs elapsedEventArgs)
        {
            if (m_CurrentTunnelMode != Modes.Client)
                return;

            lock (TunnelServiceState.Lock)
            {
                List<ConnectionStateInfo> connectionsToRemove = null;
                foreach (var connectionInfo in
                    TunnelServiceState.Current.ActiveConnections.OfType<ConnectionStateInfo>().Where(conInfo => conInfo.OpenHandlesExists))
                {
                    try
                    {
                        // Process.GetProcessById throws ArgumentException when no process with
                        // that id runs; reading ProcessName of a process that has exited throws
                        // InvalidOperationException. Both land in the catches below and lead to
                        // removal.
                        var process = Process.GetProcessById(connectionInfo.ProcessId);
                        if (process.ProcessName == connectionInfo.ProcessName)
                        {
                            // Example: id 4711 recorded as "app" and still running as "app" is
                            // kept; if 4711 now belongs to "other", the trace below is written and
                            // the entry is removed.
                            continue;
                        }
                        m_Trace.Trace(1, "S7DosTunnelManager.OnTimerApplicationAliveElapsed process with id " + connectionInfo.ProcessId + " is not " + connectionInfo.ProcessName);
                    }
                    catch (InvalidOperationException)
                    {
                        m_Trace.Trace(1, "S7DosTunnelManager.OnTimerApplicationAliveElapsed process " + connectionInfo.ProcessName + " with id " + connectionInfo.ProcessId + " is not alive anymore!");
                    }
                    catch (ArgumentException)
                    {
                        m_Trace.Trace(1, "S7DosTunnelManager.OnTimerApplicationAliveElapsed process " + connectionInfo.ProcessName + " with id " + connectionInfo.ProcessId + " is not alive anymore!");
                    }

                    // The list is created lazily, so a tick with nothing to remove allocates
                    // nothing and returns without a state notification.
                    if (connectionsToRemove == null)
                    {
                        connectionsToRemove = new List<ConnectionStateInfo>();
                    }
                    connectionsToRemove.Add(connectionInfo);
                }
                if (connectionsToRemove == null)
                    return;

                // Removal happens after the loop so the collection is not changed while the LINQ
                // query is still enumerating it.
                foreach (var conInfo in connectionsToRemove)
                {
                    TunnelServiceState.Current.ActiveConnections.Remove(conInfo);
                }

                TunnelServiceState.NotifyStateChange();
            }
        }

        /// <summary>
        /// Handles a power event. It only resets the registry when that holds Client, and leaves
        /// m_CurrentTunnelMode unchanged. It then clears connections, endpoints and the used
        /// configuration and publishes Suspended, so the published mode and the in-memory field
        /// differ until the next mode switch.
        /// </summary>
        internal void HandleOnPowerEvent()
        {
            if (GetTunnelModeFromRegistry() == Modes.Client)
            {
                WriteNewModeToRegistry(Modes.Local);
            }

            lock (TunnelServiceState.Lock)
            {
                TunnelServiceState.Current.ActiveConnections.Clear();
                TunnelServiceState.Current.ActiveEndpoints.Clear();
                TunnelServiceState.Current.IsTunnelActive = false;
                TunnelServiceState.Current.Mode = Modes.Suspended;
                TunnelServiceState.Current.UsedConfiguration = null;
                TunnelServiceState.NotifyStateChange();
            }
        }

        #region registry stuff

        /// <summary>
        /// Returns Local when the key is absent. Otherwise the stored string, defaulting to "0",
        /// goes through Enum.Parse, which accepts both member names and numeric strings. Example:
        /// "1" parses to the member with value 1, matching what WriteNewModeToRegistry writes. A
        /// non-string value makes the cast throw InvalidCastException, and an unparsable string
        /// makes Enum.Parse throw ArgumentException. Neither is caught here, so callers receive
        /// them.
        /// </summary>
        public static Modes GetTunnelModeFromRegistry()
        {
            var currentMode = Modes.Local;

            RegistryKey reg = null;

            try
            {
                reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Siemens\Shared Tools\S7DOS64");

                if (reg != null)
                {
                    var modeString = (string)reg.GetValue("Simatic_SCPTunnelOn", "0");
                    currentMode = (Modes)Enum.Parse(typeof(Modes), modeString);
                }
            }
            finally
            {
                if (reg != null)
                {
                    reg.Close();
                }
            }

            return currentMode;
        }

        /// <summary>
        /// Writes the new mode to registry.
        /// </summary>
        /// <param name="newMode">The new mode.</param>
        /// <returns>If the writing operation was successfully or not.</returns>
        public static bool WriteNewModeToRegistry(Modes newMode)
        {
            // Returns false both when the key does not exist and when opening or writing it
            // throws; it never creates the key.
            var success = false;

            RegistryKey reg = null;

            try
            {
                reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Siemens\Shared Tools\S7DOS64", writable: true);

                if (reg != null)
                {
                    // The enum is written as the string of its numeric value (REG_SZ), which
                    // GetTunnelModeFromRegistry parses back. Any exception, such as missing write
                    // access, is reported as false rather than thrown.
                    reg.SetValue("Simatic_SCPTunnelOn", ((int)newMode).ToString(), RegistryValueKind.String);
                    success = true;
                }
            }
            catch (Exception)
            {
                success = false;
            }
            finally
            {
                if (reg != null)
                {
                    reg.Close();
                }
            }

            return success;
        }

        /// <summary>
        /// Switches the tunnel mode in a fixed order: guard, validate the target configuration, ask
        /// the native library if a switch is allowed, close or open the server host, persist to the
        /// registry, update the field, then tell the native library to switch. Any failure before
        /// the registry write returns early without changing the mode field. A native switch
        /// failure after the write rolls back the registry and field and returns -270.
        /// </summary>
        private int SetTunnelMode(Modes newMode)
        {
            // The guard uses the state lock alone and releases it before m_LockInstance is taken,
            // keeping the lock order of m_LockInstance before TunnelServiceState.Lock.
            lock (TunnelServiceState.Lock)
            {
                if (TunnelServiceState.Current.IsSimaticNetInstalled)
                {
                    m_Trace.Trace(1,
                        "S7DosTunnelManager.SetTunnelMode ERROR simatic net dvd installed. no tunnel possible! write local to registry");
                    return -276;
                }
            }
            int result = 0;
            var previousMode = m_CurrentTunnelMode;

            lock (m_LockInstance)
            {
                switch (newMode)
                {
                    // Local needs no validation, so result stays 0.
                    case Modes.Local:
                        {
                            break;
                        }
                    case Modes.Server:
                        {
                            result = ConfigurationValidator.ValidateServerConfiguration();
                            break;
                        }
                    case Modes.Client:
                        {
                            result = ConfigurationValidator.ValidateClientConfiguration();
                            break;
                        }
                    // An enum value outside the three handled modes returns 206 without touching
                    // any state.
                    default:
                        {
                            m_Trace.Trace(1, "S7DosTunnelManager.SetTunnelMode unknown tunnel mode " + newMode);
                            return 206;
                        }
                }

                if (result != 0)
                {
                    m_Trace.Trace(1,
                        "S7DosTunnelManager.SetTunnelMode config validation for " + newMode + " failed with=" + result);
                    return result;
                }

                // Asks the native library whether a switch is allowed now; any nonzero answer is
                // mapped to -270 before the server host is touched.
                result = S7Imports.OnlDll_TunnelSwitchCheck();
                if (result != 0)
                {
                    m_Trace.Trace(1, "S7DosTunnelManager.SetTunnelMode tunnel mode change in the online.dll not possible. return =" + result);
                    return -270;
                }

                // Leaving Server mode, or re-entering it, closes the running host first; switching
                // Server to Server therefore closes and reopens it.
                if (m_CurrentTunnelMode == Modes.Server)
                {
                    try
                    {
                        m_TunnelController.Close();
                    }
                    catch (Exception exception)
                    {
                        m_Trace.Trace(1,
                            "S7DosTunnelManager.SetTunnelMode HostController.Close exception <" + exception.Message + ">");
                    }

                    m_TunnelController = null;
                }

                // For Server the new host is opened synchronously. A nonzero Open result is
                // returned at once, before the registry write, so the stored mode is not changed.
                if (newMode == Modes.Server)
                {
                    m_TunnelController = new WcfTunnelController(false);
                    m_TunnelController.OpenServerFailed += m_TunnelControllerOpenServerFailedHandler;
                    result = m_TunnelController.Open();
                    if (result != 0)
                    {
                        return result;
                    }
                }

                // A failed registry write undoes only the host opened above; the host closed above
                // for a previous Server mode stays closed.
                if (!WriteNewModeToRegistry(newMode))
                {
                    m_TunnelController?.Close();
                    m_TunnelController = null;
                    m_Trace.Trace(1, "S7DosTunnelManager.SetTunnelMode tunnel mode change not possible");
                    return 266;
                }

                m_Trace.Trace(1, "S7DosTunnelManager.SetTunnelMode curren tunnel mode will be set to " + newMode);
                // Example Local to Client with valid config and native checks returning 0: no host
                // is closed or opened, the registry gets Client's numeric string, this field
                // becomes Client, and 0 is returned with the state showing Client.
                m_CurrentTunnelMode = newMode;

                // Called only after the registry and field hold the new mode, since the native
                // switch is done last.
                if (0 != S7Imports.OnlDll_TunnelSwitchOnOff())
                {
                    m_Trace.Trace(1,
                        "S7DosTunnelManager.SetTunnelMode tunnel mode change in the online.dll not possible during 3 sec timeout. try to take a rollback");
                    // -270 is returned even though the rollback below restores the previous mode;
                    // the state update after it still publishes that restored mode.
                    result = -270;

                    //rollback
                    WriteNewModeToRegistry(previousMode);
                    m_CurrentTunnelMode = previousMode;

                    // During rollback to a non-server mode the host opened for the new mode is
                    // closed. A fresh, unopened controller with the failure handler is then put in
                    // place for a later switch. During rollback to Server the host closed above is
                    // opened again in a new controller; when that fails, its handler falls back to
                    // Local.
                    if (m_CurrentTunnelMode != Modes.Server)
                    {
                        try
                        {
                            m_TunnelController?.Close();
                        }
                        catch (Exception exception)
                        {
                            m_Trace.Trace(1,
                                "S7DosTunnelManager.SetTunnelMode ROLLBACK WcfTunnelService <" + exception.Message + ">");
                        }

                        m_TunnelController = null;
                        m_TunnelController = new WcfTunnelController(false);
                        m_TunnelController.OpenServerFailed += m_TunnelControllerOpenServerFailedHandler;
                    }
                    else if (newMode != Modes.Server)
                    {
                        m_TunnelController = new WcfTunnelController(false);
                        m_TunnelController.OpenServerFailed += m_TunnelControllerOpenServerFailedHandler;
                        m_TunnelController.Open();
                    }
                }

                // Runs for both success and rollback; the connection list is reset because
                // connections from the old mode do not carry over.
                lock (TunnelServiceState.Lock)
                {
                    var currentState = TunnelServiceState.Current;
                    currentState.Mode = m_CurrentTunnelMode;
                    currentState.ResetActiveConnectionsList();
                }

                return result;
            }
        }

        #endregion registry stuff

        #region client server side stuff

        /// <summary>
        /// Checks the registry, not m_CurrentTunnelMode, and refuses with -271 while Client mode is
        /// stored, so a client configuration can only be replaced while the client is off.
        /// </summary>
        private int IsWriteClientConfigPossible()
        {
            if (GetTunnelModeFromRegistry() == Modes.Client)
            {
                m_Trace.Trace(1, "<< S7DosTunnelManager.IsWriteClientConfigPossible not possible to apply new client configuration. please, disable client mode");
                return -271;
            }

            return 0;
        }

        /// <summary>
        /// Same rule for the server side: -271 while the registry holds Server.
        /// </summary>
        private int IsWriteServerConfigPossible()
        {
            if (GetTunnelModeFromRegistry() == Modes.Server)
            {
                m_Trace.Trace(1, "<< S7DosTunnelManager.IsWriteServerConfigPossible not possible to apply new server configuration. please, disable server mode");
                return -271;
            }

            return 0;
        }

        /// <summary>
        /// Writes the client configuration only after the mode guard passes. The configuration may
        /// be null when the command data had another type, and is passed on as it is. Returns the
        /// guard's or the writer's code.
        /// </summary>
        private int ApplyNewClientConfiguration(Configuration configuration)
        {
            m_Trace.Trace(3, ">> S7DosTunnelManager.ApplyNewClientConfiguration");

            int result = IsWriteClientConfigPossible();
            if (result != 0)
            {
                return result;
            }

            result = ConfigurationController.Instance.WriteClientConfig(configuration);

            m_Trace.Trace(3, "<< S7DosTunnelManager.ApplyNewClientConfiguration result=" + result);

            return result;
        }

        /// <summary>
        /// Like the client path, but after a successful write the tunnel controller is replaced by
        /// a new, unopened one with the failure handler. A later switch to Server opens a
        /// controller built with the written configuration. The guard above has already found that
        /// the registry is not in Server mode.
        /// </summary>
        private int ApplyNewServerConfiguration(Configuration configuration)
        {
            m_Trace.Trace(3, ">> S7DosTunnelManager.ApplyNewServerConfiguration");

            int result = IsWriteServerConfigPossible();
            if (result != 0)
            {
                return result;
            }

            result = ConfigurationController.Instance.WriteServerConfig(configuration);
            if (result != 0)
            {
                m_Trace.Trace(1, "<< S7DosTunnelManager.ApplyNewServerConfiguration error in set server settings =" + result);
                return result;
            }

            m_TunnelController = null;
            m_TunnelController = new WcfTunnelController(false);
            m_TunnelController.OpenServerFailed += m_TunnelControllerOpenServerFailedHandler;

            m_Trace.Trace(3, "<< S7DosTunnelManager.ApplyNewServerConfiguration result=" + result);

            return result;
        }

        #endregion client server side stuff

        #region event handling

        /// <summary>
        /// Raised by a tunnel controller whose server host could not be opened. It falls back to
        /// Local in the registry and field, releases the licence with a fixed request string, and
        /// publishes the new mode. It does not take m_LockInstance.
        /// </summary>
        private void OnTunnelControllerOpenServerFailed(object sender, EventArgs e)
        {
            WriteNewModeToRegistry(Modes.Local);
            m_CurrentTunnelMode = Modes.Local;
            new AlmClient().ReleaseLicence("<?xml version=\"1.0\" encoding=\"UTF-16LE\" ?><free LANGUAGE_ID=\"1031\"        MODUL_ID=\"TIACLD\"        VERSION=\"0100\"");

            lock (TunnelServiceState.Lock)
            {
                var currentState = TunnelServiceState.Current;
                currentState.Mode = m_CurrentTunnelMode;
                TunnelServiceState.NotifyStateChange();
            }
        }

        /// <summary>
        /// Given to WcfConfigController as the check for sync commands: the two apply-config
        /// commands return 0 or -271 from the registry guards, and any other command returns 266.
        /// </summary>
        private int DecisionMaker4SyncCommand(Commands command)
        {
            int result;
            switch (command)
            {
                case Commands.ApplyNewClientConfigSync:
                    result = IsWriteClientConfigPossible();
                    break;
                case Commands.ApplyNewServerConfigSync:
                    result = IsWriteServerConfigPossible();
                    break;
                default:
                    result = 266;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Executes sync mode-switch commands through SetTunnelMode and passes its code through.
        /// Any other command leaves the initial 263. An ArgumentException becomes 206 and any other
        /// exception becomes -1. Only a 0 result triggers a state notification, since SetTunnelMode
        /// itself updates the state without notifying.
        /// </summary>
        private int SyncExecutor(Commands command)
        {
            int result = 263;
            try
            {
                switch (command)
                {
                    case Commands.ActivateLocalModeSync:
                        {
                            m_Trace.Trace(3, "S7DosTunnelManager.SyncExecutor ActivateLocalModeSync received");
                            result = SetTunnelMode(Modes.Local);
                            break;
                        }
                    case Commands.ActivateServerModeSync:
                        {
                            m_Trace.Trace(3, "S7DosTunnelManager.SyncExecutor ActivateServerModeSync received");
                            result = SetTunnelMode(Modes.Server);
                            break;
                        }
                    case Commands.ActivateClientModeSync:
                        {
                            m_Trace.Trace(3, "S7DosTunnelManager.SyncExecutor ActivateClientModeSync received");
                            result = SetTunnelMode(Modes.Client);
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }
            catch (ArgumentException exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.SyncExecutor ArgumentException <" + exception.Message + ">");
                result = 206;
            }
            catch (Exception exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.SyncExecutor Exception <" + exception.Message + ">");
                result = -1;
            }

            if (result == 0)
            {
                lock (TunnelServiceState.Lock)
                {
                    TunnelServiceState.NotifyStateChange();
                }
            }

            return result;
        }

        /// <summary>
        /// Handles one asynchronous command. It fills Result or Data on args.Command, or replaces
        /// args.Command completely for certificate commands. It then stamps the time, stores the
        /// command as LastExecutedCommand and notifies. Each exception type maps to a fixed result
        /// code, so the caller always sees a result instead of an exception.
        /// </summary>
        private void OnNewCommandReceived(object sender, NewCommandEventArgs args)
        {
            m_Trace.Trace(3, ">> S7DosTunnelManager.OnNewCommandReceived");
            if (args == null)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.OnNewCommandReceived no command arguments");
                // Reassigning the parameter affects only this method; the substitute still reaches
                // the state as LastExecutedCommand.
                args = new NewCommandEventArgs();
            }
            if (args.Command == null)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.OnNewCommandReceived command arguments not complete");
                // A missing command becomes an Invalid response carrying 206 and RequestId -1; the
                // Invalid case below leaves that result as set.
                args.Command = new ConfigurationServiceResponse { Command = Commands.Invalid, Result = 206, RequestId = -1 };
            }

            m_Trace.Trace(3, ">> S7DosTunnelManager.OnNewCommandReceived got lock. try to execute received command");
            try
            {
                switch (args.Command.Command)
                {
                    case Commands.Invalid:
                        {
                            break;
                        }

                    case Commands.ReadClientConfig:
                        {
                            m_Trace.Trace(3, "S7DosTunnelManager.OnNewCommandReceived ReadClientConfig received");
                            // Read commands set only Data; Result keeps the value the incoming
                            // command had.
                            args.Command.Data = ConfigurationController.Instance.ReadClientConfig();
                            break;
                        }
                    case Commands.ReadServerConfig:
                        {
                            m_Trace.Trace(3, "S7DosTunnelManager.OnNewCommandReceived ReadServerConfig received");
                            args.Command.Data = ConfigurationController.Instance.ReadServerConfig();
                            break;
                        }
                    case Commands.ApplyNewClientConfig:
                        {
                            m_Trace.Trace(3, "S7DosTunnelManager.OnNewCommandReceived ApplyNewClientConfig received");
                            args.Command.Result = ApplyNewClientConfiguration(args.Command.Data as Configuration);
                            break;
                        }
                    case Commands.ApplyNewServerConfig:
                        {
                            m_Trace.Trace(3, "S7DosTunnelManager.OnNewCommandReceived ApplyNewServerConfig received");
                            args.Command.Result = ApplyNewServerConfiguration(args.Command.Data as Configuration);
                            break;
                        }
                    case Commands.CreateCertificate:
                        {
                            m_Trace.Trace(3, "S7DosTunnelManager.OnNewCommandReceived CreateCertificate received");
                            // Certificate commands replace the whole response object with the one
                            // returned by the certificate controller, so its Result, Data and
                            // RequestId are what gets stored.
                            args.Command = m_CertificateController.SyncCertificateHandling(Commands.CreateCertificate, args.Command.Data as CertificateData, null);
                            break;
                        }
                    case Commands.ImportCertificate:
                        {
                            m_Trace.Trace(3, "S7DosTunnelManager.OnNewCommandReceived ImportCertificate received");
                            args.Command = m_CertificateController.SyncCertificateHandling(Commands.ImportCertificate, args.Command.Data as CertificateData, null);
                            break;
                        }
                    case Commands.ExportCertificate:
                        {
                            m_Trace.Trace(3, "S7DosTunnelManager.OnNewCommandReceived ExportCertificate received");
                            args.Command = m_CertificateController.SyncCertificateHandling(Commands.ExportCertificate, args.Command.Data as CertificateData, null);
                            break;
                        }
                    case Commands.GetCertificatesFromStore:
                        {
                            m_Trace.Trace(3, "S7DosTunnelManager.OnNewCommandReceived GetCertificatesFromStore received");
                            args.Command = m_CertificateController.SyncCertificateHandling(Commands.GetCertificatesFromStore, args.Command.Data as CertificateData, null);
                            break;
                        }
                    case Commands.CreateUserAuthCertificate:
                        {
                            m_Trace.Trace(3, "S7DosTunnelManager.OnNewCommandReceived CreateUserAuthCertificate received");
                            args.Command = m_CertificateController.SyncCertificateHandling(Commands.CreateUserAuthCertificate, args.Command.Data as CertificateData, null);
                            break;
                        }
                    case Commands.ActivateLocalMode:
                        {
                            m_Trace.Trace(3, "S7DosTunnelManager.OnNewCommandReceived ActivateLocalMode received");
                            // A mode switch also publishes its state through the notification at
                            // the end of this method, since SetTunnelMode does not notify itself.
                            args.Command.Result = SetTunnelMode(Modes.Local);
                            break;
                        }
                    case Commands.ActivateServerMode:
                        {
                            m_Trace.Trace(3, "S7DosTunnelManager.OnNewCommandReceived ActivateServerMode received");
                            args.Command.Result = SetTunnelMode(Modes.Server);
                            break;
                        }
                    case Commands.ActivateClientMode:
                        {
                            m_Trace.Trace(3, "S7DosTunnelManager.OnNewCommandReceived ActivateClientMode received");
                            args.Command.Result = SetTunnelMode(Modes.Client);
                            break;
                        }
                    case Commands.CheckTunnelClientConnection:
                        {
                            m_Trace.Trace(3, "S7DosTunnelManager.OnNewCommandReceived CheckTunnelClientConnection received");
                            // The configuration to test comes from the command data and is null
                            // when the data has another type.
                            args.Command.Result = TunnelServiceAgent.CurrentInstance.CheckConnection(args.Command.Data as Configuration);
                            break;
                        }
                    case Commands.CheckLicence:
                        {
                            m_Trace.Trace(3, "S7DosTunnelManager.OnNewCommandReceived CheckLicence received");
                            // Both fixed request strings are passed unchanged to
                            // AlmClient.CheckLicenceAvailable, and its return value is used as the
                            // result code.
                            args.Command.Result = new AlmClient().CheckLicenceAvailable(
                                "<?xml version=\"1.0\" encoding=\"UTF-16LE\" ?><grant LANGUAGE_ID=\"1031\"        MODUL_ID=\"TIACLD\"        VERSION=\"0100\"        COUNT=\"0\"        LOGON_STATION=\"\"        USER_SID=\"\"        USER_NAME=\"\"        PARAMETER=\"0x4013\"",
                                "<?xml version=\"1.0\" encoding=\"UTF-16LE\" ?><free LANGUAGE_ID=\"1031\"        MODUL_ID=\"TIACLD\"        VERSION=\"0100\"");
                            break;
                        }
                    default:
                        {
                            // Any command not listed above answers 263.
                            args.Command.Result = 263;
                            break;
                        }
                }
            }
            catch (ArgumentException exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.OnNewCommandReceived ArgumentException <" + exception.Message + ">");
                args.Command.Result = 206;
            }
            catch (PlatformNotSupportedException exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.OnNewCommandReceived PlatformNotSupportedException <" + exception.Message + ">");
                args.Command.Result = 263;
            }
            catch (PathTooLongException exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.OnNewCommandReceived PathTooLongException <" + exception.Message + ">");
                args.Command.Result = 206;
            }
            catch (DirectoryNotFoundException exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.OnNewCommandReceived DirectoryNotFoundException <" + exception.Message + ">");
                args.Command.Result = 206;
            }
            catch (IOException exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.OnNewCommandReceived IOException <" + exception.Message + ">");
                args.Command.Result = 244;
            }
            catch (UnauthorizedAccessException exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.OnNewCommandReceived UnauthorizedAccessException <" + exception.Message + ">");
                args.Command.Result = 266;
            }
            catch (NotSupportedException exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.OnNewCommandReceived NotSupportedException <" + exception.Message + ">");
                args.Command.Result = 263;
            }
            catch (CryptographicException exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.OnNewCommandReceived CryptographicException <" + exception.Message + ">");
                args.Command.Result = 266;
            }
            catch (SecurityException exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.OnNewCommandReceived SecurityException <" + exception.Message + ">");
                args.Command.Result = 266;
            }
            catch (OutOfMemoryException exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.OnNewCommandReceived OutOfMemoryException <" + exception.Message + ">");
                args.Command.Result = 210;
            }
            catch (Exception exception)
            {
                m_Trace.Trace(1, "S7DosTunnelManager.OnNewCommandReceived Exception <" + exception.Message + ">");
                args.Command.Result = -1;
            }

            // The timestamp is set after processing, so it shows when the result was produced; for
            // certificate commands it lands on the replaced response object.
            args.Command.TimeStamp = DateTimeOffset.UtcNow;
            lock (TunnelServiceState.Lock)
            {
                var currentState = TunnelServiceState.Current;
                currentState.LastExecutedCommand = args.Command;
                TunnelServiceState.NotifyStateChange();
            }
            m_Trace.Trace(3, "<< S7DosTunnelManager.OnNewCommandReceived");
        }

        #endregion event handling
    }
}
