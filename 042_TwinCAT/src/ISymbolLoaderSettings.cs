namespace TwinCAT
{
    /// <summary>
    /// Defines the symbol loader settings inteface used by the connections IValueFactory implementations
    /// </summary>
    public interface ISymbolLoaderSettings
    {
        /// <summary>
        /// Gets or sets the symbols load mode used when creating new symbols for TwinCAT devices.
        /// </summary>
        /// <value>
        /// The symbols load mode.
        /// </value>
        SymbolsLoadMode SymbolsLoadMode { get; set; }
    }
}
