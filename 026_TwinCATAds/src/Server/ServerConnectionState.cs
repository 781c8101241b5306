namespace TwinCAT.Ads.Server
{
    /// <summary>
    /// <para>enum EnumAdsServerConnectionState</para>
    /// <para>Available rising edge states for a call back coming from the AMS server.</para>
    /// </summary>

    public enum ServerConnectionState
    {
        /// <summary>
        /// <para>AdsServerConnectionState_NONE (0)</para>
        /// <para>Dummy.</para>
        /// </summary>
        None,
        /// <summary>
        /// <para>AdsServerConnectionState_DISCONNECTED (1)</para>
        /// <para>The TCP/UDP connection itself has been lost.</para>
        /// </summary>
        Disconnected,
        /// <summary>
        /// <para>AdsServerConnectionState_CONNECTED (2)</para>
        /// <para>The local server is connected to the local AMS router, hence that it can be addressed from the outside.</para>
        /// </summary>
        Connected,
        /// <summary>
        /// <para>AdsServerConnectionState_RECONNECTED (3)</para>
        /// <para>A client connect call has be received from the local AMS router, hence going forward the local server can be addressed.</para>
        /// </summary>
        Reconnected
    }
}
