using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TwinCAT.TypeSystem.Generic;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A collection of dynamic symbols.
    /// </summary>
    public interface IDynamicSymbolsCollection : ISymbolCollection<IDynamicSymbol>
    {
    }
}
