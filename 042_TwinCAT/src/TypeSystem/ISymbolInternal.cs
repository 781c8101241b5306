/*
 * Exposes internal sub-symbol storage: the collection, a created flag, and creation of children
 * for a given parent.
 */
using System.ComponentModel;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Internal symbol interface
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface ISymbolInternal {

        ISymbolCollection<ISymbol> SubSymbolsInternal { get; }
        bool SubSymbolsCreated { get; }
        ISymbolCollection<ISymbol> CreateSubSymbols(ISymbol parent);
    }
}
