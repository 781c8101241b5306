namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents an discrete array symbol.
    /// </summary>
    public interface IOversamplingArrayInstance : IArrayInstance
    {

        /// <summary>
        /// Gets the discrete element created for oversampling of this array.
        /// </summary>
        ISymbol OversamplingElement { get; }
    }
}
