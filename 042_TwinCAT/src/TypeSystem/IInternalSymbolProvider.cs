namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents an internal symbol provider
    /// </summary>
    /// <remarks>
    /// This interface is for internal purposes only!
    /// </remarks>
    public interface IInternalSymbolProvider : ISymbolProvider
    {

        /// <summary>
        /// Gets the internal namespace collection
        /// </summary>
        INamespaceCollection NamespacesInternal { get; }

        /// <summary>
        /// Gets all symbols
        /// </summary>
        ISymbolCollection SymbolsInternal { get; }

        /// <summary>
        /// Gets the data types collection
        /// </summary>
        IDataTypeCollection DataTypesInternal { get; }

    }
}
