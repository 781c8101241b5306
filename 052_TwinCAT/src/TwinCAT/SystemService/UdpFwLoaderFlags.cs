namespace TwinCAT.SystemService
{
    /// <summary>
    /// The high bit marks a response; the low bits hold the command.
    /// </summary>
    [System.Flags]
    internal enum UdpFwLoaderFlags : uint
    {
        /// <summary>
        /// Command response
        /// </summary>
        co_nUdpCommandResponseFlag = 0x80000000,
        /// <summary>
        /// Command upload TwinCAT configuration
        /// </summary>
        co_nUdpCommandUploadCfg = 0x00000001,
        /// <summary>
        /// Command firmware update
        /// </summary>
        co_nUdpCommandFwUpdate = 0x00000002
    }
}
