/*
 * Holds a fixed, read-only set of TcIoTSymbol wrappers, built either one per entry of a
 * type-system symbol collection or one per index of a single parent symbol. Lookups by instance
 * path check this level by exact name, then descend into the SubSymbols collection of any symbol
 * whose name prefixes the path, so nested members and array elements resolve recursively. Sorted
 * views and disposal of the contained symbols work on the same list.
 */
using Privalix.TwinCAT.TypeSystem;
using System.Collections.ObjectModel;
using TwinCAT.IoT.Communication.TypeSystem;
using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// Collection of <see cref="TcIoTSymbol"/>s
    /// </summary>
    public class TcIoTSymbolCollection :
        ReadOnlyCollection<TcIoTSymbol>, IDisposable, ITcIoTSymbolCollection
    {
        /// <summary>
        /// Constructor for a list of <see cref="TcIoTSymbol"/>
        /// </summary>
        /// <param name="symbols"></param>
        internal TcIoTSymbolCollection(List<TcIoTSymbol> symbols)
            : base(symbols)
        {
        }

        internal TcIoTSymbolCollection(TcSymbolCollection symColl, TypeSystemSingleton typeSystem) :
            this(CreateSymbols(symColl, typeSystem))
        { }

        internal TcIoTSymbolCollection(ITcSymbol symbol, int NumSubSymbols, TypeSystemSingleton typeSystem) :
            this(CreateSymbols(symbol, NumSubSymbols, typeSystem))
        { }

        /// <summary>
        /// Walks symColl in enumeration order and creates one wrapper per entry; an empty
        /// collection gives an empty set.
        /// </summary>
        private static List<TcIoTSymbol> CreateSymbols(TcSymbolCollection symColl, TypeSystemSingleton typeSystem)
        {
            List<TcIoTSymbol> symbols = new List<TcIoTSymbol>();
            foreach (ITcSymbol symbol in symColl)
            {
                symbols.Add(new TcIoTSymbol(symbol, typeSystem));
            }
            return symbols;
        }

        /// <summary>
        /// Creates NumSubSymbols wrappers from the same parent symbol, each given its own index
        /// from 0 to NumSubSymbols-1. Zero yields an empty set, and a negative count makes the List
        /// constructor throw ArgumentOutOfRangeException.
        /// </summary>
        private static List<TcIoTSymbol> CreateSymbols(ITcSymbol symbol, int NumSubSymbols, TypeSystemSingleton typeSystem)
        {
            List<TcIoTSymbol> symbols = new List<TcIoTSymbol>(NumSubSymbols);
            for (int i = 0; i < NumSubSymbols; i++)
            {
                symbols.Add(new TcIoTSymbol(symbol, i, typeSystem));
            }
            return symbols;
        }

        /// <summary>
        /// Finds a symbol
        /// </summary>
        /// <param name="symbolName"></param>
        /// <param name="isShortSymbolName"></param>
        /// <returns></returns>
        public TcIoTSymbol FindSymbol(string symbolName, bool isShortSymbolName = false)
        {
            // Returns null rather than throwing when no symbol at any depth has exactly this name.
            if (FindSymbol(symbolName, out TcIoTSymbol value))
            {
                return value;
            }
            return null;
        }

        ITcIoTSymbol ITcIoTSymbolCollection.FindSymbol(string symbolName, bool isShortSymbolName) =>
            FindSymbol(symbolName, isShortSymbolName);

        /// <summary>
        /// Is the symbol in the list?
        /// </summary>
        /// <param name="symbolName"></param>
        /// <param name="symbol"></param>
        /// <returns></returns>
        public bool FindSymbol(string symbolName, out TcIoTSymbol symbol)
        {
            if (_FindSymbol(symbolName, out symbol))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Depth-first search in which a direct match at this level wins. Otherwise each head whose
        /// name plus "." or "[" prefixes the path is searched recursively, in list order. Example:
        /// for "MAIN.st.arr[2]" the head "MAIN.st" matches via "MAIN.st.", and inside it
        /// "MAIN.st.arr" matches via "MAIN.st.arr[".
        /// </summary>
        private bool _FindSymbol(string symbolName, out TcIoTSymbol symbol)
        {
            // String == is ordinal and case-sensitive, so paths must match exactly.
            symbol = this.FirstOrDefault(s => s.Name == symbolName);
            if (symbol != null)
            {
                return true;
            }

            foreach (TcIoTSymbol symbolHead in this)
            {
                if (symbolHead.HasSubSymbols)
                {
                    // Requiring the separator keeps a head "MAIN.st" from being entered for
                    // "MAIN.stX". A head whose descent fails does not end the loop, so later heads
                    // are still tried.
                    if (symbolName.StartsWith(symbolHead.Name + ".") ||
                        symbolName.StartsWith(symbolHead.Name + "["))
                    {
                        if (symbolHead.SubSymbols._FindSymbol(symbolName, out symbol))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the symbol collection sorted by the defined mode
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public IEnumerable<TcIoTSymbol> GetSortedList(SortMode mode)
        {
            // OrderBy is deferred and stable: equal keys keep list order, and the sort reruns on
            // every enumeration.
            switch (mode)
            {
                case SortMode.SortedByName:
                    return this.OrderBy(s => s.Name);
                case SortMode.SortedByOffset:
                    return this.OrderBy(s => s.Offset);
                case SortMode.SortedBySize:
                    return this.OrderBy(s => s.Size);
                case SortMode.SortedByDataType:
                    return this.OrderBy(s => s.DataType);
                // Unsorted and any unlisted mode return this collection itself, not a copy.
                case SortMode.Unsorted:
                default:
                    return this;
            }
        }

        #region Disposing
        private bool disposedValue;
        /// <summary>
        /// Disposable override
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag turns repeated Dispose calls into no-ops, so each contained symbol is
            // disposed at most once through this collection.
            if (!disposedValue)
            {
                if (disposing)
                {
                    foreach (TcIoTSymbol symbol in this)
                    {
                        symbol.Dispose();
                    }
                }
                disposedValue = true;
            }
        }

        /// <summary>
        /// Disposable implementation 
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
