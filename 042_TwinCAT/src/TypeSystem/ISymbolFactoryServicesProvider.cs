namespace TwinCAT.TypeSystem
{


    /// <summary>
    /// Object has symbol factory services
    /// </summary>
    public interface ISymbolFactoryServicesProvider
    {
        /// <summary>
        /// Gets the factory 
        /// </summary>
        ISymbolFactoryServices FactoryServices { get; }
    }
}
