/*
 * Keeps a type's RPC methods in a list. It finds them either by name, ignoring case, or by their
 * position in the list, which serves as the vtable index. Contains and the name indexer both use
 * the name lookup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// The RPC methods of a type.
    /// </summary>
    public class RpcMethodCollection : List<IRpcMethod>, IRpcMethodCollection
    {
        public bool Contains(string methodName) => TryGetMethod(methodName, out _);

        public bool TryGetMethod(string methodName, [NotNullWhen(true)] out IRpcMethod? method)
        {
            // If several methods share a name apart from case, the first one in list order wins.
            method = this.FirstOrDefault(m => string.Equals(m.Name, methodName, StringComparison.OrdinalIgnoreCase));
            return method is not null;
        }

        public bool TryGetMethod(int vTableIndex, [NotNullWhen(true)] out IRpcMethod? method)
        {
            // A negative index or one at or past Count gives null and false instead of throwing.
            method = vTableIndex >= 0 && vTableIndex < Count ? this[vTableIndex] : null;
            return method is not null;
        }

        public IRpcMethod? this[string methodName] => TryGetMethod(methodName, out var method) ? method : null;
    }
}
