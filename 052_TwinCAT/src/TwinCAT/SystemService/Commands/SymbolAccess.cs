using System;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Symbol Access via symbol name
    /// </summary>
    [Flags]
    public enum SymbolAccess
    {
        /// <summary>
        /// No symbols are supported
        /// </summary>
        None = 0,
        /// <summary>
        /// Symbols are accessed via Index
        /// </summary>
        Indexed = 1,
        /// <summary>
        /// Symbols are accessed via Path
        /// </summary>
        SymbolPath = 2,
        /// <summary>
        /// Add-On is supporting any interface
        /// </summary>
        IndexedAny = 4,
        /// <summary>
        /// Add-On supports access as unsigend byte array
        /// </summary>
        ByteArray = 8
    }
}
