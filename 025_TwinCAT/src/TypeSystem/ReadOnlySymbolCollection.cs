using System.Collections.Generic;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A read only view of a <see cref="SymbolCollection"/>.
    /// </summary>
    public class ReadOnlySymbolCollection : ReadOnlyInstanceCollection<ISymbol>, ISymbolCollection<ISymbol>
    {
        public ReadOnlySymbolCollection(SymbolCollection symbols) : base(symbols)
        {
        }
    }
}
