using System.Runtime.Serialization;

namespace S7O.CommonServices.Tunnel
{
    /// <summary>
    /// The tunnel connection state a local process reports.
    /// </summary>
    [DataContract]
    public class ConnectionStateInfo
    {
        [DataMember]
        public int ProcessId { get; set; }

        [DataMember]
        public string ProcessName { get; set; }

        [DataMember]
        public bool OpenHandlesExists { get; set; }
    }
}
