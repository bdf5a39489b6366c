using System;
using System.Runtime.Serialization;
using S7O.CommonInterfaces.Tunnel;

namespace S7O.CommonServices.Tunnel
{
    /// <summary>
    /// A command of the configuration service with its outcome.
    /// </summary>
    [DataContract]
    public class ConfigurationServiceResponse
    {
        [DataMember]
        public Commands Command { get; set; }

        [DataMember]
        public int Result { get; set; }

        [DataMember]
        public int RequestId { get; set; }

        [DataMember]
        public object Data { get; set; }

        [DataMember]
        public DateTimeOffset TimeStamp { get; set; }
    }

    /// <summary>
    /// Raised for every asynchronous command.
    /// </summary>
    public class NewCommandEventArgs : EventArgs
    {
        public ConfigurationServiceResponse Command { get; set; }
    }
}
