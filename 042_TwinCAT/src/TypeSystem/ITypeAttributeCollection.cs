/*
 * Looks up PLC attribute declarations by name in a list of attributes; a name can map to several
 * entries, so lookups return arrays.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents a collection of attribute declarations
    /// </summary>
    public interface ITypeAttributeCollection : IList<ITypeAttribute>
    {

        bool Contains(string name);
        bool TryGetAttribute(string name, [NotNullWhen(true)] out ITypeAttribute[]? attributes);
        bool TryGetValue(string name, [NotNullWhen(true)] out string[]? values);
        /// <summary>
        /// Single-value variant of TryGetValue.
        /// </summary>
        bool TryGetSingleValue(string name, [NotNullWhen(true)] out string? value);

        string[]? this[string name] { get; }

    }
}
