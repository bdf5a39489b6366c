using System.Runtime.InteropServices;

namespace S7O.TunnelBasics
{
    /// <summary>
    /// Imports of the online.dll, which switches the tunnel of the device access. 0 means allowed or done.
    /// </summary>
    public static class S7Imports
    {
        /// <summary>
        /// Asks whether the tunnel mode may be switched now.
        /// </summary>
        [DllImport("online.dll")]
        public static extern int OnlDll_TunnelSwitchCheck();

        /// <summary>
        /// Switches the tunnel to the mode stored in the registry.
        /// </summary>
        [DllImport("online.dll")]
        public static extern int OnlDll_TunnelSwitchOnOff();
    }
}
