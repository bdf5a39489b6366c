/*
 * Checks a stored client or server configuration before a mode switch and turns it into a result
 * code. Both public methods read their configuration from ConfigurationController.Instance and
 * pass it to Validate. The client differs only in that an active TCP endpoint must name a host.
 * Validate checks in order for a missing configuration, then for no active endpoint, then for an
 * incomplete active endpoint, and traces each failure before returning its code.
 */
using S7O.CommonServices.Tunnel;
using S7O.TunnelBasics.Trace;

namespace S7O.TunnelBasics.Config
{
    /// <summary>
    /// Checks the stored configuration before a mode switch: 206 when none is stored or an active
    /// endpoint lacks what it needs, 260 when no endpoint is active, else 0.
    /// </summary>
    public static class ConfigurationValidator
    {
        public static int ValidateServerConfiguration()
        {
            return Validate(ConfigurationController.Instance.ReadServerConfig(), false);
        }

        public static int ValidateClientConfiguration()
        {
            return Validate(ConfigurationController.Instance.ReadClientConfig(), true);
        }

        private static int Validate(Configuration configuration, bool isClient)
        {
            var trace = TraceManaged.GetTrace();
            if (configuration == null || configuration.EndPoints == null)
            {
                trace.Trace(TraceState.Error, "ConfigurationValidator.Validate no configuration stored");
                return 206;
            }

            var tcp = configuration.EndPoints.Tcp;
            var https = configuration.EndPoints.Https;
            var azure = configuration.EndPoints.Azure;
            // All three endpoints inactive is reported before completeness is checked, so such a
            // configuration gives 260 even when its fields are empty.
            if (!tcp.Active && !https.Active && !azure.Active)
            {
                trace.Trace(TraceState.Error, "ConfigurationValidator.Validate no active endpoint");
                return 260;
            }

            // A port outside 1 to 65535 counts as incomplete, so a TCP port of 0 gives 206; the
            // host name is required only when isClient is true, so a server configuration may
            // leave it empty.
            if ((tcp.Active && (tcp.Port < 1 || tcp.Port > 65535 || (isClient && string.IsNullOrEmpty(tcp.HostName))))
                || (https.Active && (string.IsNullOrEmpty(https.Url) || string.IsNullOrEmpty(https.CertificateThumbprint)))
                || (azure.Active && (string.IsNullOrEmpty(azure.ServiceNamespace) || string.IsNullOrEmpty(azure.ServicePath)
                                     || string.IsNullOrEmpty(azure.SharedSecretProvider) || string.IsNullOrEmpty(azure.SharedSecretValue))))
            {
                trace.Trace(TraceState.Error, "ConfigurationValidator.Validate an active endpoint is incomplete");
                return 206;
            }

            return 0;
        }
    }
}
