namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents an ADS union type
    /// </summary>
    public interface IUnionType : IDataType
    {

        /// <summary>
        /// Gets all available union fields
        /// </summary>
        IFieldCollection Fields { get;}
    }

}
