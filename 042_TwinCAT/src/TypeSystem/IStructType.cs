namespace TwinCAT.TypeSystem
{

    /// <summary>
    /// Represents an ADS struct type
    /// </summary>
    public interface IStructType : IInterfaceType
    {
        /// <summary>
        /// Specifies whether the struct declares static fields.
        /// </summary>
        bool HasStaticFields { get; }
    }
}
