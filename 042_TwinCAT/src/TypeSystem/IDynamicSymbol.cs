namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents a dynamic symbl
    /// </summary>
    /// <remarks>
    ///  Dynamic symbols are created at runtime by the PLC.
    /// </remarks>
    public interface IDynamicSymbol: ISymbol {

        /// <summary>
        /// Gets the normalized name. A normalized name does not contain any square brackets.
        /// </summary>
        string NormalizedName { get; }

        /// <summary>
        /// Unwraps the dynamic symbol to a value symbol or throws an exception
        /// </summary>
        /// <returns></returns>
        IValueSymbol Unwrap();

    }
}
