namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents an ADS reference pointer to an instance
    /// </summary>
    public interface IPointerInstance : ISymbol
    {

        /// <summary>
        /// Gets the referenced symbol
        /// </summary>
        ISymbol Reference { get; }
    }
}
