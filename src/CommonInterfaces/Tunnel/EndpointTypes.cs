namespace S7O.CommonInterfaces.Tunnel
{
    /// <summary>
    /// Endpoint kinds the tunnel server listens on.
    /// </summary>
    public enum EndpointTypes
    {
        Tcp,
        Https,
        Azure
    }
}
