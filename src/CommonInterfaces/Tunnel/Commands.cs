/*
 * Lists the commands a local application sends through ITunnelConfigurationService, grouped as
 * configuration reads and applies, certificate handling, mode switches and the connection and
 * licence checks.
 */
namespace S7O.CommonInterfaces.Tunnel
{
    /// <summary>
    /// Commands of the configuration service. The *Sync commands are answered directly.
    /// </summary>
    public enum Commands
    {
        /// <summary>
        /// Invalid is the enum's zero value, so a Commands field that was never set reads as
        /// Invalid.
        /// </summary>
        Invalid,
        ReadClientConfig,
        ReadServerConfig,
        ApplyNewClientConfig,
        ApplyNewServerConfig,
        ApplyNewClientConfigSync,
        ApplyNewServerConfigSync,
        CreateCertificate,
        ImportCertificate,
        ExportCertificate,
        GetCertificatesFromStore,
        CreateUserAuthCertificate,
        ActivateLocalMode,
        ActivateServerMode,
        ActivateClientMode,
        ActivateLocalModeSync,
        ActivateServerModeSync,
        ActivateClientModeSync,
        CheckTunnelClientConnection,
        CheckLicence
    }
}
