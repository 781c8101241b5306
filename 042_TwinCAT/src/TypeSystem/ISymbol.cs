namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents an ADS symbol
    /// </summary>
    public interface ISymbol : IAttributedInstance {

        /// <summary>
        /// Gets the Category
        /// </summary>
        DataTypeCategory Category { get; }

        /// <summary>
        /// Gets the parent symbol
        /// </summary>
        ISymbol? Parent { get; }

        /// <summary>
        /// Gets all sub symbols
        /// </summary>
        ISymbolCollection<ISymbol> SubSymbols { get; }

        /// <summary>
        /// Specifies whether the symbol type is a container
        /// </summary>
        bool IsContainerType { get; }

        /// <summary>
        /// Specifies whether the symbol type has primitive value
        /// </summary>
        bool IsPrimitiveType { get; }

        /// <summary>
        /// Specifies whether the symbol value is persistent
        /// </summary>
        bool IsPersistent { get; }

        /// <summary>
        /// Specifies whether the symbol has read-only values
        /// </summary>
        bool IsReadOnly { get; }

        /// <summary>
        /// Specifies whether the symbol has a type recusion
        /// </summary>
        bool IsRecursive { get; }
    }
}
