/*
 * A symbol collection built on InstanceCollection. The parameterless constructor uses
 * InstanceCollectionMode.Names. AsReadOnly hides the base method so that it returns the
 * symbol-typed ReadOnlySymbolCollection view.
 */
using System.Collections.Generic;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A collection of symbols.
    /// </summary>
    public class SymbolCollection : InstanceCollection<ISymbol>, ISymbolCollection
    {
        public SymbolCollection() : this(InstanceCollectionMode.Names)
        {
        }

        public SymbolCollection(InstanceCollectionMode mode) : base(mode)
        {
        }

        public SymbolCollection(IEnumerable<ISymbol> symbols, InstanceCollectionMode mode) : base(symbols, mode)
        {
        }

        public new ReadOnlySymbolCollection AsReadOnly() => new ReadOnlySymbolCollection(this);
    }
}
