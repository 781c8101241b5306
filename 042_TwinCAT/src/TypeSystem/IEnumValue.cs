using System;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Enum value declaration
    /// </summary>
    public interface IEnumValue
    {

        /// <summary>
        /// Gets the enum constant name as declared in the PLC. IEnumType.Parse and TryParse take
        /// this name, and IEnumType.ToString returns a name valid for Parse.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets teh primitive value
        /// </summary>
        object Primitive { get; }

        /// <summary>
        /// Gets the raw value
        /// </summary>
        byte[] RawValue { get; }

        /// <summary>
        /// Gets the managed type
        /// </summary>
        Type ManagedBaseType { get; }

        /// <summary>
        /// Gets the size of the enum value.
        /// </summary>
        int Size { get; }

        /// <summary>
        /// Gets the attributes.
        /// </summary>
        ITypeAttributeCollection Attributes { get; }

        /// <summary>
        /// Gets the enum value comments
        /// </summary>
        string Comment { get; }
    }
}
