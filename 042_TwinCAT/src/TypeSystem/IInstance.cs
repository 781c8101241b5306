using System.ComponentModel;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Object is a type instance with type information.
    /// </summary>
    public interface IInstance : IBitSize {

        /// <summary>
        /// Gets the template data type of the instance
        /// </summary>
        IDataType DataType { get; }

        /// <summary>
        /// Gets the data type name of the instance
        /// </summary>
        /// <remarks>
        /// The data type name declares the <see cref="Symbol.ResolvedType"/> of the type
        /// after optional alias type resolution. To get the original type use
        /// <see cref="Symbol.DataTypeName"/>
        /// </remarks>
        string TypeName { get; }

        /// <summary>
        /// Gets the name of the instance
        /// </summary>
        string InstanceName { get; }

        /// <summary>
        /// Gets the instance path
        /// </summary>
        string InstancePath { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is static.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is static; otherwise, <c>false</c>.
        /// </value>
        bool IsStatic { get; }


        /// <summary>
        /// Gets a value indicating whether this instance is a reference type.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is reference; otherwise, <c>false</c>.
        /// </value>
        bool IsReference { get; }

        /// <summary>
        ///   Gets a value indicating whether this instance is pointer type
        /// </summary>
        bool IsPointer { get; }

        /// <summary>
        /// Gets the instance comments
        /// </summary>
        string Comment {get;}

        /// <summary>
        /// Specifies whether the instance refers to a FUNCTION or Method.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        bool IsProperty { get; }

    }
}
