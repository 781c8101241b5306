namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents a symbol that can have a parent
    /// </summary>
    public interface IHierarchicalSymbol : ISymbol
    {

        /// <summary>
        /// Sets the parent symbol of this node in the symbol tree.
        /// </summary>
        void SetParent(ISymbol symbol);
    }
}
