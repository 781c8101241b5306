namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Defines extensions to symbols
    /// </summary>
    public static class SymbolExtensions
    {
        /// <summary>
        /// Unwraps the specified symbol.
        /// </summary>
        /// <param name="symbol">The symbol.</param>
        /// <returns>ISymbol instance</returns>
        public static ISymbol Unwrap(this ISymbol symbol)
        {
            // A dynamic symbol is replaced by whatever its own Unwrap returns. Any other symbol is
            // returned as it is.
            ISymbol result;

            // if this is a dynamic symbol, we need to unwrap it
            if (symbol is IDynamicSymbol dyn)
            {
                result = dyn.Unwrap();
            }
            else
            {
                result = symbol;
            }

            return result;

        }
    }
}
