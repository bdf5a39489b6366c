using System;

namespace S7O.TunnelBasics.Trace
{
    /// <summary>
    /// Trace levels the callers pass.
    /// </summary>
    public enum TraceState
    {
        Error = 1,
        MethodCall = 3
    }

    /// <summary>
    /// The process's trace. Lines go through System.Diagnostics.Trace, so the listeners of the
    /// application's configuration file decide where they are written.
    /// </summary>
    public class TraceManaged
    {
        private static readonly TraceManaged s_Trace = new TraceManaged();

        private TraceManaged()
        {
        }

        public static TraceManaged GetTrace()
        {
            return s_Trace;
        }

        public void Trace(int level, string message)
        {
            System.Diagnostics.Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message);
        }

        public void Trace(TraceState state, string message)
        {
            Trace((int)state, message);
        }
    }
}
