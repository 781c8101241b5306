using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.TypeSystem
{

    /// <summary>
    /// Collection of enum declaration values
    /// </summary>
    public interface IEnumValueCollection<TEnumValue, TValue> : ICollection<TEnumValue> where TValue : IConvertible where TEnumValue : class, IEnumValue
    {

        /// <summary>
        /// Specifies whether the value is available
        /// </summary>
        bool Contains(string value);

        /// <summary>
        /// Tries to parse the name into the value
        /// </summary>
        bool TryParse(string strValue, out TValue value);

        /// <summary>
        /// Gets the declared value
        /// </summary>
        bool TryParse(string strValue, [NotNullWhen(true)] out TEnumValue? value);


        /// <summary>
        /// Parses the name into the value or throws an exception.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        TValue Parse(string name);

        /// <summary>
        /// Gets the names
        /// </summary>
        /// <returns></returns>
        string[] GetNames();

        /// <summary>
        /// Gets the values
        /// </summary>
        /// <returns></returns>
        TValue[] GetValues();

        /// <summary>
        /// Gets a single value
        /// </summary>
        TValue this[string name] { get; }

    }
}
