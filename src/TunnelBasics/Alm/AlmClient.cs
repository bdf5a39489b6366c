using System.Runtime.InteropServices;
using S7O.TunnelBasics.Trace;

namespace S7O.TunnelBasics.Alm
{
    /// <summary>
    /// Client of the licence manager: hands its XML commands, as given, to the licence manager's
    /// library. 0 means granted or done.
    /// </summary>
    public class AlmClient
    {
        private readonly TraceManaged m_Trace = TraceManaged.GetTrace();

        [DllImport("alm.dll", CharSet = CharSet.Unicode)]
        private static extern int AlmExecuteCommand(string xmlCommand);

        public int GrantLicence(string grantXml)
        {
            var result = AlmExecuteCommand(grantXml);
            m_Trace.Trace(TraceState.MethodCall, "AlmClient.GrantLicence result=" + result);
            return result;
        }

        public int ReleaseLicence(string freeXml)
        {
            var result = AlmExecuteCommand(freeXml);
            m_Trace.Trace(TraceState.MethodCall, "AlmClient.ReleaseLicence result=" + result);
            return result;
        }

        /// <summary>
        /// Grants a licence and frees it again when granted; returns the answer to the grant.
        /// </summary>
        public int CheckLicenceAvailable(string grantXml, string freeXml)
        {
            var result = GrantLicence(grantXml);
            if (result == 0)
            {
                ReleaseLicence(freeXml);
            }

            return result;
        }
    }
}
