namespace TwinCAT.Ads.Internal
{
    /// <summary>
    /// From TcAdsDef.h
    /// ADSSYMBOLPROTECTIONENTRYID
    /// </summary>
    public enum AdsSymbolProtectionEntry : ushort
    {
        /// <summary>
        /// Values follow declaration order: Read is 0, Write 1, Execute 2.
        /// </summary>
        Read,
        Write,
        Execute
    }
}
