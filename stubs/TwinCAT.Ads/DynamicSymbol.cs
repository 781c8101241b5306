// Stand-in for the maker's ADS library (not served): called members only, written from the callers.

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A symbol of the dynamic value layer wrapping a symbol of the symbol server (<see cref="Unwrap"/>). The
    /// symbol server stand-in hands out its symbols unwrapped: it creates none.
    /// </summary>
    public abstract class DynamicSymbol
    {
        public abstract ISymbol Unwrap();
    }
}
