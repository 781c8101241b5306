using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TwinCAT.TypeSystem.Generic;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A collection of <see cref="ISymbol"/>.
    /// </summary>
    public interface ISymbolCollection : ISymbolCollection<ISymbol>
    {
    }
}
