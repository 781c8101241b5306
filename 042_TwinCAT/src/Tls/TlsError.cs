namespace TwinCAT.Tls
{
    /// <summary>
    /// Result of a TLS connect.
    /// </summary>
    public enum TlsError : uint
    {
        Ok = 0,
    }
}
