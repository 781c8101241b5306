namespace TwinCAT
{
    /// <summary>
    /// Defines the symbol load mode
    /// </summary>
    public enum SymbolsLoadMode
    {
        /// <summary>
        /// Loads the symbols in a flat root list
        /// </summary>
        Flat,

        /// <summary>
        /// Loads the symbols in a virtual tree structure in which for example the members of structures are virtually children of the symbol.
        /// </summary>
        VirtualTree,

        /// <summary>
        /// Loads the symbols in real tree structure in which for example structure members, functionblocks VarGlobal etc. are real nodes which can be navigated.
        /// </summary>
        DynamicTree,
    }
}
