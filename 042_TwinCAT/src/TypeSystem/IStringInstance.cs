namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents a string instance
    /// </summary>
    public interface IStringInstance : ISymbol
    {

        /// <summary>
        /// Specifies whether the string instance uses a fixed length.
        /// </summary>
        bool IsFixedLength { get; }
    }
}
