using System;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.TypeSystem
{

    /// <summary>
    /// Represents an enum type.
    /// </summary>

    public interface IEnumType: IAliasType
    {

        /// <summary>
        /// Gets the enum primitive values
        /// </summary>
        /// <returns></returns>
        IConvertible[] GetValues();

        /// <summary>
        /// Gets the enum names
        /// </summary>
        /// <returns></returns>
        string[] GetNames();

        /// <summary>
        /// Parses the string name of an enum constant as declared.
        /// </summary>
        /// <param name="name">Name of the enum constant as declared in the PLC.
        /// </param>
        IConvertible Parse(string name);

        /// <summary>
        /// Parses the enum constant with the given name.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <param name="value">Resuly.</param>
        bool TryParse(string name, [NotNullWhen(true)] out IConvertible? value);

        /// <summary>
        /// Parses the enum value with the given name
        /// </summary>
        bool TryParse(string name, [NotNullWhen(true)] out IEnumValue? value);

        /// <summary>
        /// Specifies whether the enum constant is available.
        /// </summary>
        /// <param name="name">Name of the enum constant.</param>

        bool Contains(string name);

        /// <summary>
        /// Gets the string representing the enum constant value.
        /// </summary>
        /// <param name="val">Enum value for which to return the corresponding name
        /// string.</param>
        /// <remarks>
        /// It is guaranteed that the return value of this method is a valid input string
        /// for <see cref="Parse(String)"/> and <see cref="Parse(string)"/>.
        /// </remarks>
        string ToString(IConvertible val);

        /// <summary>
        /// Gets all enum value declarations
        /// </summary>
        IEnumValueCollection EnumValues { get; }

    }

    /// <summary>
    /// Represents a typed enumeration type.
    /// </summary>
    public interface IEnumType<T>: IAliasType where T : IConvertible
    {

        /// <summary>
        /// Gets the enum primitive values
        /// </summary>
        /// <returns></returns>
        T[] GetValues();

        /// <summary>
        /// Gets the enum names
        /// </summary>
        /// <returns></returns>
        string[] GetNames();

        /// <summary>
        /// Parses the string name of an enum constant as declared.
        /// </summary>
        /// <param name="name">Name of the enum constant as declared in the PLC.
        /// </param>
        T Parse(string name);

        /// <summary>
        /// Parses the enum constant with the given name.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <param name="value">Resuly.</param>
        bool TryParse(string name, out T value);

        /// <summary>
        /// Specifies whether the enum constant is available.
        /// </summary>
        /// <param name="name">Name of the enum constant.</param>

        bool Contains(string name);

        /// <summary>
        /// Gets the string representing the enum constant value.
        /// </summary>
        /// <param name="val">Enum value for which to return the corresponding name
        /// string.</param>
        /// <remarks>
        /// It is guaranteed that the return value of this method is a valid input string
        /// for <see cref="Parse(String)"/> and <see cref="Parse(string)"/>.
        /// </remarks>
        string ToString(T val);

        /// <summary>
        /// Gets all enum value declarations
        /// </summary>
        IEnumValueCollection EnumValues { get; }

    }
}
