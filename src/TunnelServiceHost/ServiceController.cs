using System.Diagnostics;
using System.ServiceProcess;
using S7O.TunnelBasics.Trace;

namespace S7O.TunnelServiceHost
{
    /// <summary>
    /// Installs, removes, starts and stops the service through the service control manager's sc
    /// command and returns its exit code; StartService runs the service in this process.
    /// </summary>
    class ServiceController
    {
        private readonly TraceManaged m_Trace = TraceManaged.GetTrace();

        /// <summary>
        /// Creates the service with automatic start and sets its description. With force an
        /// existing service is removed first.
        /// </summary>
        public int InstallService(string path, string name, string displayName, string description, bool force)
        {
            if (force)
            {
                RunSc("delete \"" + name + "\"");
            }

            var result = RunSc("create \"" + name + "\" binPath= " + path + " DisplayName= \"" + displayName + "\" start= auto");
            if (result == 0)
            {
                result = RunSc("description \"" + name + "\" \"" + description + "\"");
            }

            return result;
        }

        /// <summary>
        /// Removes the service. With force it is stopped first.
        /// </summary>
        public int UnInstallService(string name, bool force)
        {
            if (force)
            {
                RunSc("stop \"" + name + "\"");
            }

            return RunSc("delete \"" + name + "\"");
        }

        public int StartServiceManually(string name)
        {
            return RunSc("start \"" + name + "\"");
        }

        public int StopService(string name)
        {
            return RunSc("stop \"" + name + "\"");
        }

        /// <summary>
        /// Runs the service until the service control manager stops it.
        /// </summary>
        public int StartService(string name)
        {
            ServiceBase.Run(new S7TunnelService(name));
            return 0;
        }

        private int RunSc(string arguments)
        {
            m_Trace.Trace(3, ">> ServiceController sc " + arguments);
            using (var process = Process.Start(new ProcessStartInfo("sc", arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                m_Trace.Trace(3, "<< ServiceController sc exit code " + process.ExitCode);
                return process.ExitCode;
            }
        }
    }
}
