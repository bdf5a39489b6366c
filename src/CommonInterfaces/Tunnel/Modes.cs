namespace S7O.CommonInterfaces.Tunnel
{
    /// <summary>
    /// Tunnel modes. The registry holds the number as a string.
    /// </summary>
    public enum Modes
    {
        NONE = -1,
        Local = 0,
        Server = 1,
        Client = 2,
        Suspended = 3
    }
}
