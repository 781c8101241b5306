using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents a communication endpoint with static and dynamic ADS symbol trees.
    /// </summary>
    /// <remarks>
    /// The <see cref="ISymbolServer"/> interface defines the most basic operations to load the static ADS symbol information.
    /// Fpr dynamic symbols, there is an extension interface <see cref="IDynamicSymbolLoader"/> providing more functionality.
    /// </remarks>
    public interface ISymbolServer {

        /// <summary>
        /// Gets all data types
        /// </summary>
        IDataTypeCollection<IDataType> DataTypes { get;}

        /// <summary>
        /// Gets all symbols
        /// </summary>
        ISymbolCollection<ISymbol> Symbols { get; }

        /// <summary>
        /// Gets all ADS symbols
        /// </summary>
        Task<ResultSymbols> GetSymbolsAsync(CancellationToken cancel);

        /// <summary>
        /// Gets the ADS symbol collection synchronously
        /// </summary>
        AdsErrorCode TryGetSymbols(out ISymbolCollection<ISymbol> symbols);

        /// <summary>
        ///  Gets all ADS data types
        /// </summary>
        Task<ResultDataTypes> GetDataTypesAsync(CancellationToken cancel);

        /// <summary>
        /// Gets the ADS data types synchronously
        /// </summary>
        AdsErrorCode TryGetDataTypes(out IDataTypeCollection<IDataType> dataTypes);

        /// <summary>
        /// The encoding used if there is no encoding or code-page attribute present.
        /// </summary>
        Encoding DefaultValueEncoding { get; }

        /// <summary>
        /// Resets the information received from the PLC
        /// </summary>
        void ResetCachedSymbolicData();
    }
}
