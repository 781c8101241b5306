namespace TwinCAT.Ads.Configuration
{
    /// <summary>
    /// Represents the supported ADS security types.
    /// </summary>
    public enum SecurityType
    {
        /// <summary>
        /// No security enabled. Signals null security, same as null in <see cref="AdsClient.AdsSecurity"/>.
        /// </summary>
        None = 0,
        /// <summary>
        /// User and password. Not supported.
        /// </summary>
        User = 1,
        /// <summary>
        /// TLS
        /// </summary>
        TLS = 2,
        /// <summary>
        /// PSK
        /// </summary>
        PSK = 3
    }
}
