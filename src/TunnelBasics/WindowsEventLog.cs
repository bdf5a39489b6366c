using System;
using System.Diagnostics;

namespace S7O.TunnelBasics
{
    /// <summary>
    /// Writes entries to the event log under the service's name. A failure to write is ignored.
    /// </summary>
    public class WindowsEventLog
    {
        private const string SOURCE = "S7DOS SCP Remote";

        public void WriteEntry(string message)
        {
            try
            {
                EventLog.WriteEntry(SOURCE, message);
            }
            catch (Exception)
            {
                // the event log is only informative
            }
        }
    }
}
