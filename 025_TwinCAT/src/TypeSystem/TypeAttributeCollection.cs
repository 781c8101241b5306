/*
 * Holds the attributes of a type or instance in a list, where a name may occur more than once, and
 * compares names ignoring case. TryGetAttribute collects every match, TryGetValue maps the matches
 * to their values, and TryGetSingleValue and the indexer build on TryGetValue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// The attributes of a data type or instance.
    /// </summary>
    public class TypeAttributeCollection : List<ITypeAttribute>, ITypeAttributeCollection
    {
        public bool Contains(string name) => this.Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool TryGetAttribute(string name, [NotNullWhen(true)] out ITypeAttribute[]? attributes)
        {
            attributes = this.Where(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
            // When nothing matches, the result is null rather than an empty array, so callers get
            // false and null together.
            if (attributes.Length == 0)
            {
                attributes = null;
                return false;
            }
            return true;
        }

        public bool TryGetValue(string name, [NotNullWhen(true)] out string[]? values)
        {
            values = null;
            if (TryGetAttribute(name, out var attributes))
            {
                values = attributes.Select(a => a.Value).ToArray();
            }
            return values is not null;
        }

        public bool TryGetSingleValue(string name, [NotNullWhen(true)] out string? value)
        {
            value = null;
            // Two attributes with the same name give false and null here, even though TryGetValue
            // succeeds. A single attribute whose Value is null also gives false.
            if (TryGetValue(name, out var values) && values.Length == 1)
            {
                value = values[0];
            }
            return value is not null;
        }

        public string[]? this[string name] => TryGetValue(name, out var values) ? values : null;
    }
}
