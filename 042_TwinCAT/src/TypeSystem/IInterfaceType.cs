namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents an ADS interface type
    /// </summary>
    public interface IInterfaceType : IDataType, IRpcCallableType
    {

        /// <summary>
        /// Gets a value indicating whether this instance has rpc methods.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has rpc methods; otherwise, <c>false</c>.
        /// </value>
        bool HasRpcMethods { get; }

        /// <summary>
        /// Gets the names of the implemented interfaces.
        /// </summary>
        string[] InterfaceImplementationNames { get; }

        /// <summary>
        /// Gets the array of interface implementations
        /// </summary>
        IInterfaceType[] InterfaceImplementations { get; }

        /// <summary>
        /// Gets the collection of members
        /// </summary>
        IMemberCollection Members { get; }

        /// <summary>
        /// Gets the base type name
        /// </summary>
        /// <value>
        ///  The base type name.
        /// </value>
        string BaseTypeName { get; }

        /// <summary>
        /// Gets the base type
        /// </summary>
        IDataType BaseType { get; }

        /// <summary>
        /// Gets all inherited members including members of base types.
        /// </summary>
        IMemberCollection AllMembers { get; }

    }
}
