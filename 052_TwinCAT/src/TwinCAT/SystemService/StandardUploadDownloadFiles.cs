namespace TwinCAT.SystemService
{
    /// <summary>
    /// The numbering is used as an index, so the order must not change.
    /// </summary>
    public enum StandardUploadDownloadFiles
    {
        /// <summary>
        /// CurrentConfig.xml
        /// </summary>
        CurrentConfigXml = 0,
        /// <summary>
        /// CurrentConfig.tsm
        /// </summary>
        CurrentConfigTsm = 1,
        /// <summary>
        /// Symbols.plc1
        /// </summary>
        SymbolsPlc1 = 2,
        /// <summary>
        /// Symbols.plc2
        /// </summary>
        SymbolsPlc2 = 3,
        /// <summary>
        /// Symbols.plc3
        /// </summary>
        SymbolsPlc3 = 4,
        /// <summary>
        /// Symbols.plc4
        /// </summary>        
        SymbolsPlc4 = 5
    }
}
