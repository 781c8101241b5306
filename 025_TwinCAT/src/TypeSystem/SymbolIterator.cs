/*
 * Yields the given symbols in order. When recursive, each symbol is followed by all of its sub
 * symbols, depth first, before its next sibling comes.
 */
using System.Collections;
using System.Collections.Generic;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Enumerates symbols, with their sub symbols (depth first) when recursive.
    /// </summary>
    public class SymbolIterator : IEnumerable<ISymbol>
    {
        private readonly IEnumerable<ISymbol> _symbols;
        private readonly bool _recursive;

        public SymbolIterator(IEnumerable<ISymbol> symbols, bool recursive)
        {
            _symbols = symbols;
            _recursive = recursive;
        }

        public IEnumerator<ISymbol> GetEnumerator() => Enumerate(_symbols).GetEnumerator();

        /// <summary>
        /// Enumeration is lazy: nothing is read until a caller enumerates, and each GetEnumerator
        /// starts again from the stored sequence. Example: A with sub symbols A1 and A2, where A1
        /// has A1a, gives A, A1, A1a, A2.
        /// </summary>
        private IEnumerable<ISymbol> Enumerate(IEnumerable<ISymbol> symbols)
        {
            foreach (var symbol in symbols)
            {
                yield return symbol;
                if (_recursive)
                {
                    // Each nesting level runs its own iterator, and the items it finds are passed
                    // up through every enclosing level.
                    foreach (var sub in Enumerate(symbol.SubSymbols))
                    {
                        yield return sub;
                    }
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
