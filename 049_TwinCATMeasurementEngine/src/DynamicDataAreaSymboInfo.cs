/*
 * Holds one symbol of a dynamic data area with its names, index and array flag. Such entries are
 * compared solely by their index arrays.
 */
using Privalix.TwinCAT.TypeSystem;

namespace TwinCAT.Measurement.Engine
{
    internal struct DynamicDataAreaSymbolInfo
    {
        internal readonly string DisplayName;
        internal readonly ITcSymbol Symbol;
        internal readonly string ShortName;
        internal readonly string FullName;
        internal readonly long[] Index;
        internal readonly bool IsArray;
        internal DynamicDataAreaSymbolInfo(ITcSymbol symbol, string shortName, string fullName, string displayName, long[] index, bool isArray)
        {
            Symbol = symbol;
            ShortName = shortName;
            FullName = fullName;
            DisplayName = displayName;
            Index = index;
            IsArray = isArray;
        }
    }

    internal class DynamicSymboInfoComparer : IEqualityComparer<DynamicDataAreaSymbolInfo>
    {
        private DynamicSymboInfoComparer() { }
        /// <summary>
        /// Two entries are equal when both indexes are null, or when both have the same length and
        /// equal elements in order. The symbol and names are ignored.
        /// </summary>
        public bool Equals(DynamicDataAreaSymbolInfo x, DynamicDataAreaSymbolInfo y)
        {
            if (x.Index == null)
            {
                return y.Index == null;
            }
            if (y.Index == null || x.Index.Length != y.Index.Length)
            {
                return false;
            }
            for (int i = 0; i < x.Index.Length; i++)
            {
                if (x.Index[i] != y.Index[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sums the index values, so equal indexes always get equal hashes. {1, 2} and {3, 0} share
        /// hash 3 yet are not equal. A null index hashes to -1.
        /// </summary>
        public int GetHashCode(DynamicDataAreaSymbolInfo obj)
        {
            if (obj.Index == null)
                return -1;

            return (int)obj.Index.Sum();
        }

        /// <summary>
        /// With the constructor private, this shared instance is the only one.
        /// </summary>
        public static IEqualityComparer<DynamicDataAreaSymbolInfo> INSTANCE = new DynamicSymboInfoComparer();
    }
}
