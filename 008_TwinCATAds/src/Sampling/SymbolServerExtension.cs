using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.Sampling
{
    /// <summary>
    /// Reads the symbols of a symbol server as result.
    /// </summary>
    internal static class SymbolServerExtension
    {
        internal static ResultSymbols GetSymbols(this ISymbolServer symbolServer)
        {
            var errorCode = symbolServer.TryGetSymbols(out var symbols);
            return new ResultSymbols(errorCode, symbols);
        }
    }
}
