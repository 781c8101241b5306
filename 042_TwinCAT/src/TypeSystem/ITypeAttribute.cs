namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents a type attribute declared by {attribute ...} in the PLC
    /// </summary>
    public interface ITypeAttribute
    {

        /// <summary>
        /// Gets the attribute name.
        /// </summary>
        string Name { get; }


        /// <summary>
        /// Gets the declared attribute value string.
        /// </summary>
        string Value { get; }
    }
}
