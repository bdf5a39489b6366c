/*
 * Carries what the certificate commands take and give;
 * CertificateController.SyncCertificateHandling checks a different set of these members for each
 * command.
 */
using System.Runtime.Serialization;

namespace S7O.CommonServices.Tunnel
{
    /// <summary>
    /// What the certificate commands take and give.
    /// </summary>
    [DataContract]
    public class CertificateData
    {
        [DataMember]
        public string SubjectName { get; set; }

        [DataMember]
        public string Thumbprint { get; set; }

        [DataMember]
        public string FilePath { get; set; }

        [DataMember]
        public string Password { get; set; }
    }
}
