using System;
using System.ComponentModel;

namespace TwinCAT.TypeSystem
{

    /// <summary>
    /// Represents an RPC method declaration
    /// </summary>
    public interface IRpcMethod
    {
        /// <summary>
        /// Gets the method name
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets a collection of parameters
        /// </summary>
        IRpcMethodParameterCollection Parameters { get; }

        /// <summary>
        /// Gets a collection that contains subset of the input parameters.
        /// </summary>
        IRpcMethodParameterCollection InParameters { get; }

        /// <summary>
        /// Gets a collection that contains subset of the output parameters.
        /// </summary>
        IRpcMethodParameterCollection OutParameters { get; }

        /// <summary>
        /// Gets a string shows the type of the return value of the method and thus the type of the RPC method.
        /// </summary>
        string ReturnType { get; }

        /// <summary>
        /// Gets size of the return value of the method and thus the type of the RPC method.
        /// </summary>
        int ReturnTypeSize { get; }

        /// <summary>
        /// Gets the comment of the method.
        /// </summary>
        string Comment { get; }

        /// <summary>
        /// Specifies whether the RPC method has a return type
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use RpcMethodExtension.IsVoid() instead!")]
        bool IsVoid { get; }

        /// <summary>
        /// Gets the complete method delaration.
        /// </summary>
        string Declaration { get; }

        /// <summary>
        /// Gets the attributes associated with the method.
        /// </summary>
        ITypeAttributeCollection Attributes { get; }

    }
}
