namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// The symbol infomation interface.
    /// </summary>
    public interface ISymbolInfo
    {
        /// <summary>
        /// Gets the symbol name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the symbol type name.
        /// </summary>
        string TypeName { get; }
    }
}
