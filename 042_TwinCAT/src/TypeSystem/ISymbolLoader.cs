namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents an instance containing ADS symbol loader.
    /// </summary>
    public interface ISymbolLoader: ISymbolProvider
    {

        /// <summary>
        /// Gets the build-in ADS data types
        /// </summary>
        IDataTypeCollection BuildInTypes { get; }

        /// <summary>
        /// Gets the loader settings
        /// </summary>
        ISymbolLoaderSettings Settings { get; }
    }
}
