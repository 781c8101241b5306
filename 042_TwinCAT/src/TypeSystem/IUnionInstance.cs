namespace TwinCAT.TypeSystem
{

    /// <summary>
    /// Represents a symbol instance of an ADS union type.
    /// </summary>
    public interface IUnionInstance : ISymbol
    {

        /// <summary>
        /// Gets all symbols for all value paths sharing the same memory offset.
        /// </summary>
        ISymbolCollection<ISymbol> FieldInstances { get; }
    }
}
