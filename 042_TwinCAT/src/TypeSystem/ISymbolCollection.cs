using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TwinCAT.TypeSystem.Generic;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A collection of symbols.
    /// </summary>
    public interface ISymbolCollection<T> : IInstanceCollection<T> where T : class, ISymbol
    {
    }
}
