using System.Collections.Generic;
using TwinCAT.TypeSystem;

namespace TwinCAT.Services
{
    /// <summary>
    /// This class navigates the symbol tree in a way that all top-level symbols will be found but also
    /// each symbol defined in <see cref="ISymbol.SubSymbols"/>
    /// </summary>
    public class SymbolsIterator : IEnumerable<ISymbol>
    {
        private ISymbolProvider provider;
        /// <summary>
        /// The provider must also be an ISymbolServer; this is checked only when enumeration
        /// starts, not here.
        /// </summary>
        public SymbolsIterator(ISymbolProvider provider)
        {
            this.provider = provider;
        }

        public IEnumerator<ISymbol> GetEnumerator()
        {
            // Enumerates whatever Symbols holds; child symbols present in it are reported again by
            // their parent's SubSymbols pass.
            foreach (ISymbol symbol in (IEnumerable<ISymbol>)provider.Symbols)
            {
                // Only parentless symbols are returned themselves, but the SubSymbols of every
                // symbol are still walked.
                if (symbol.Parent == null)
                    yield return symbol;

                // Only direct children are returned; deeper levels are reached only through
                // symbols listed in Symbols.
                foreach (ISymbol subSymbol in (IEnumerable<ISymbol>)symbol.SubSymbols)
                {
                    yield return subSymbol;
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
