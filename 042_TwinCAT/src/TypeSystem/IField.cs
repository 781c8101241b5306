namespace TwinCAT.TypeSystem
{

    /// <summary>
    /// Represents a field of a container type
    /// </summary>
    public interface IField : IAttributedInstance {

        /// <summary>
        /// Gets the parent type
        /// </summary>
        IDataType ParentType { get; }

    }
}
