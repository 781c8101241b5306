using System;
using TwinCAT.TypeSystem;

namespace TwinCAT.Utilities.DataTypes
{
    /// <summary>
    /// Attribute to describe the bit size of a primitive data type
    /// </summary>
    /// <remarks>Only applies to <see cref="DataTypeCategory"/>.Primitive</remarks>
    public class BitSizeAttribute : Attribute
    {
        /// <summary>
        /// The primitive datatype bit size value
        /// </summary>
        public readonly int Size;

        /// <summary>
        /// Initializes a new instance of the <see cref="BitSizeAttribute"/> class
        /// </summary>
        /// <param name="size">The data type bit size</param>
        public BitSizeAttribute(int size)
        {
            // A bit size, not a byte size: a 16 bit type is tagged with 16, not 2.
            Size = size;
        }
    }

    /// <summary>
    /// Attribute to describe the category of data type
    /// </summary>
    public class TypeCategoryAttribute : Attribute
    {
        /// <summary>
        /// The data type category
        /// </summary>
        public readonly DataTypeCategory Category;

        /// <summary>
        /// Initializes a new instance of the <see cref="TypeCategoryAttribute"/> class
        /// </summary>
        /// <param name="category">The data type category</param>
        public TypeCategoryAttribute(DataTypeCategory category)
        {
            // Tags a type with its category, such as Primitive, for code that reads the attributes
            // to build types.
            Category = category;
        }
    }

    /// <summary>
    /// An attribute to identify an IEC type
    /// </summary>
    /// <remarks>Applies to primitive types only</remarks>
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = true)]
    public class IecNameAttribute : Attribute
    {
        /// <summary>
        /// The IEC name of the primitive type
        /// </summary>
        public readonly string Name;

        /// <summary>
        /// Initializes a new instance of the <see cref="IecNameAttribute"/> class
        /// </summary>
        /// <param name="name">IEC short name</param>
        public IecNameAttribute(string name)
        {
            // The short IEC name as given; case is kept here although enumeration field lookup
            // ignores case.
            Name = name;
        }
    }

    /// <summary>
    /// An attribute to specify the programmers caption for a region of memory in an S7 server (or similar system)
    /// </summary>
    public class VarTypeCaptionAttribute : Attribute
    {
        /// <summary>
        /// The helper caption for the specific variable type, e.g. "Input" for "%I" for S7 systems.
        /// </summary>
        public readonly string Caption;

        /// <summary>
        /// Initializes a new instance of the <see cref="VarTypeCaptionAttribute"/> class.
        /// </summary>
        public VarTypeCaptionAttribute(string caption)
        {
            // A caption only, meant for display, as the "Input" example for "%I" shows.
            Caption = caption;
        }
    }

    /// <summary>
    /// An attribute to specify the native environment type
    /// </summary>
    public class SystemTypeAttribute : Attribute
    {
        /// <summary>
        /// The native type useable in the runtime (Net.Type)
        /// </summary>
        public readonly System.Type Type;

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemTypeAttribute"/> class.
        /// </summary>
        public SystemTypeAttribute(System.Type type)
        {
            // The type may be null when no runtime type matches.
            Type = type;
        }
    }
}
