using TwinCAT.TypeSystem;

namespace TwinCAT
{
    /// <summary>
    /// Provides the ISymbolServer interface for TwinCAT connections
    /// </summary>
    public interface ISymbolServerProvider
    {
        /// <summary>
        /// Gets the symbol server.
        /// </summary>
        /// <value>
        /// The symbol server.
        /// </value>
        public ISymbolServer SymbolServer { get; }
    }
}
