namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Creates symbols.
    /// </summary>
    public interface ISymbolFactory
    {
        /// <summary>Hands the factory the services it works with.</summary>
        void Initialize(ISymbolFactoryServices services);
    }
}
