/*
 * Declares a counted sequence of symbols that also supports dynamic member binding.
 */
using System.Collections;
using System.Collections.Generic;

namespace TwinCAT.TypeSystem
{
    public interface IDynamicSymbolsEnumerable : System.Dynamic.IDynamicMetaObjectProvider, IEnumerable<ISymbol>
    {
        int Count
        {
            get;
        }

    }
}
