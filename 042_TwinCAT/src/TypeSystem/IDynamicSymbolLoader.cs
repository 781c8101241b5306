using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents a safe <see cref="ISymbolLoader"/> for dynamic symbols.
    /// </summary>
    /// <remarks>
    /// This interface represents a loader that is safe against ADS sum commands that
    /// cause memory issues on special PLC targets. See the documentation of the 
    /// Dynamic symbol loader implementations for more details.
    /// </remarks>
    public interface IDynamicSymbolLoader : ISymbolLoader
    {

        /// <summary>
        /// Gets the dynamic symbols collection
        /// </summary>
        IDynamicSymbolsCollection SymbolsDynamic { get; }

        /// <summary>
        /// Gets the dynamic symbols asynchronously
        /// </summary>
        Task<ResultDynamicSymbols> GetDynamicSymbolsAsync(CancellationToken cancel);
    }
}
