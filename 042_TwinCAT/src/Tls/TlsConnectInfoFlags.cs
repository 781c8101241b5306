using System;

namespace TwinCAT.Tls
{
    /// <summary>
    /// Flags of a TLS connect request.
    /// </summary>
    [Flags]
    public enum TlsConnectInfoFlags : ushort
    {
        None = 0,
    }
}
