/*
 * Keeps an enum's named values in insertion order and resolves names by a case-insensitive linear
 * search. Parsing, Contains and the string indexer all share that search, so a name added twice
 * resolves to its first value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// The named values of an enum type.
    /// </summary>
    public class EnumValueCollection<T> : List<IEnumValue>, IEnumValueCollection where T : struct, IConvertible
    {
        /// <summary>Adds a named value and returns this collection.</summary>
        public EnumValueCollection<T> AddValue(string name, T value)
        {
            // Returning this allows chains such as AddValue("Off", 0).AddValue("On", 1).
            Add(new EnumValue<T>(name, value));
            return this;
        }

        private IEnumValue? Find(string name) => this.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string value) => Find(value) is not null;

        public bool TryParse(string strValue, out IConvertible value)
        {
            var found = Find(strValue);
            // On a miss the out value is default(T), for example 0, so only the returned bool
            // tells a miss from a real zero.
            value = found is null ? default(T) : (IConvertible)found.Primitive;
            return found is not null;
        }

        public bool TryParse(string strValue, [NotNullWhen(true)] out IEnumValue? value)
        {
            value = Find(strValue);
            return value is not null;
        }

        /// <summary>
        /// An unknown name throws FormatException, and the string indexer below behaves the same
        /// way.
        /// </summary>
        public IConvertible Parse(string name) => TryParse(name, out IConvertible value) ? value : throw new FormatException($"'{name}' is no value of the enum!");

        public string[] GetNames() => this.Select(v => v.Name).ToArray();

        /// <summary>
        /// Values come out in insertion order, parallel to GetNames.
        /// </summary>
        public IConvertible[] GetValues() => this.Select(v => (IConvertible)v.Primitive).ToArray();

        public IConvertible this[string name] => Parse(name);

        /// <summary>The name of the value, or the number if it has no name.</summary>
        public string ToString(T value) => this.FirstOrDefault(v => v.Primitive.Equals(value))?.Name ?? value.ToString(null);
    }
}
