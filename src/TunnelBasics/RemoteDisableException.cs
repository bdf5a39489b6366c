using System;

namespace S7O.TunnelBasics
{
    /// <summary>
    /// Thrown when no endpoint of the tunnel is active.
    /// </summary>
    public class RemoteDisableException : Exception
    {
        public RemoteDisableException(string message)
            : base(message)
        {
        }
    }
}
