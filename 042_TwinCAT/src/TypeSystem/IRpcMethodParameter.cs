using System;
using System.ComponentModel;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents an RPC method parameter
    /// </summary>
    public interface IRpcMethodParameter
    {

        /// <summary>
        ///  Gets the type size.
        /// </summary>
        int Size { get; }

        /// <summary>
        /// Gets the parameter name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the type name of the parameter.
        /// </summary>
        string TypeName { get; }

        /// <summary>
        /// Gets the parameter flags
        /// </summary>
        MethodParamFlags ParameterFlags { get; }

        /// <summary>
        /// Gets the index of the LENGTHIS parameter or -1
        /// </summary>
        int LengthIsParameterIndex { get; }

        /// <summary>
        /// Specifies whether the LENGTHIS parameter is available
        /// </summary>
        bool HasLengthIsParameter { get; }

        /// <summary>
        /// Specifies whether the type is an IN parameter
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use RpcMethodParameterExtension.IsInput() instead!")]
        bool IsInput { get; }

        /// <summary>
        /// Specifies whether the type is an OUT parameter
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use RpcMethodParameterExtension.IsOutput() instead!")]
        bool IsOutput { get; }


        /// <summary>
        /// Gets the attributes associated to each parameter.
        /// </summary>
        ITypeAttributeCollection Attributes { get; }

    }
}
