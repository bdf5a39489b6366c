/*
 * Entry point of the service host process, whose return value becomes the exit code. With no
 * arguments it calls StartService on the fixed service name. Otherwise the first argument,
 * lower-cased, selects install, uninstall, start, stop, a registry mode reset or a mode query.
 * Each branch turns its outcome into an integer, and unknown commands get a separate code. Entry
 * and exit are written through both eventlog and trace.
 */
using System;
using System.Reflection;
using S7O.TunnelBasics;
using S7O.TunnelBasics.Trace;

namespace S7O.TunnelServiceHost
{
    class Program
    {
        /// <summary>
        /// Install, uninstall, start and stop all address the service by this name, so changing it
        /// orphans an already installed service.
        /// </summary>
        const string SERVICE_NAME = "S7DOS SCP Remote";

        const string SERVICE_DISPLAY_NAME = "S7DOS SCP Remote";
        const string SERVICE_DESCRIPTION = "Siemens SCP Remote Connector";

		static int Main(string[] args)
		{
            int returnvalue;

            var eventlog = new WindowsEventLog();
            eventlog.WriteEntry(">> TunnelServiceHost.Main");

			TraceManaged trace = TraceManaged.GetTrace();
            trace.Trace(1, ">> S7TunnelService host started");

            // The null and length check keeps args[0] from being read when no command is given.
            if (args != null && args.Length > 0)
            {
                // ToLower makes commands case-insensitive, so "Install" and "INSTALL" both take
                // the install branch.
                switch (args[0].ToLower())
                {
                    case "install":
                        trace.Trace(2, "S7TunnelService host started with install");
                        var serviceController = new ServiceController();
                        // The quotes keep an executable path containing spaces as one token in the
                        // service's command line.
                        var path = "\"" + Assembly.GetExecutingAssembly().Location + "\"";
                        // The optional second argument is also lower-cased, so "install Force"
                        // passes true.
                        returnvalue = serviceController.InstallService(path,
                                                                     SERVICE_NAME,
                                                                     SERVICE_DISPLAY_NAME,
                                                                     SERVICE_DESCRIPTION,
                                                                     args.Length > 1 && args[1].ToLower() == "force");
                        break;

                    case "uninstall":
                        trace.Trace(2, "S7TunnelService host started with uninstall");
                        returnvalue = new ServiceController().UnInstallService(SERVICE_NAME, args.Length > 1 && args[1].ToLower() == "force");
                        break;

                    case "resetonuninstall":
                        trace.Trace(2, "S7TunnelService host started with resetonuninstall");
                        // The exit code is 0 when the registry write reports success and -1
                        // otherwise.
                        returnvalue = S7DosTunnelManager.WriteNewModeToRegistry(CommonInterfaces.Tunnel.Modes.NONE) ? 0 : -1;
                        break;

                    case "start":
                        trace.Trace(2, "S7TunnelService host started with start");
                        returnvalue = new ServiceController().StartServiceManually(SERVICE_NAME);
                        break;

                    case "stop":
                        trace.Trace(2, "S7TunnelService host started with stop");
                        returnvalue = new ServiceController().StopService(SERVICE_NAME);
                        break;

                    case "getstate":
                        trace.Trace(2, "S7TunnelService host started with getstate");
                        // The exit code is 0 when the stored mode is anything other than NONE, so
                        // -1 means no mode is stored.
                        returnvalue = S7DosTunnelManager.GetTunnelModeFromRegistry() != CommonInterfaces.Tunnel.Modes.NONE ? 0 : -1;
                        break;

                    default:
                        trace.Trace(1, "S7TunnelService host started with unknown parameter=" + args[0]);
                        // 206 lies outside the 0/-1 range used by the registry branches, so a
                        // caller can tell a bad command from a failed operation.
                        returnvalue = 206;
                        break;
                }
            }
            else
            {
                trace.Trace(2, "S7TunnelService host service will be started");
                returnvalue = new ServiceController().StartService(SERVICE_NAME);
            }

            trace.Trace(1, "<< S7TunnelService host main to end. return = " + returnvalue);
            eventlog.WriteEntry("<< TunnelServiceHost.Main");
            return returnvalue;
		}
    }
}
