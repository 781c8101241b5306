/*
 * Describes an enum type whose named values live in an EnumValueCollection and are read as T. Its
 * byte size is taken from the base type. Names, parsing and formatting are passed to the
 * collection, and results are cast to T.
 */
using System;
using System.Linq;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// An enum type: named values of an integer base type.
    /// </summary>
    public class EnumType<T> : DataType, IEnumType<T> where T : struct, IConvertible
    {
        private readonly EnumValueCollection<T> _values;

        public EnumType(string name, IDataType baseType, EnumValueCollection<T> values)
            : base(name, DataTypeCategory.Enum, baseType.ByteSize, typeof(T))
        {
            BaseType = baseType;
            _values = values;
        }

        public IDataType BaseType { get; }

        public string BaseTypeName => BaseType.Name;

        public IEnumValueCollection EnumValues => _values;

        /// <summary>
        /// The cast unboxes each value's Primitive, so that value must be boxed as exactly T or
        /// InvalidCastException is thrown.
        /// </summary>
        public T[] GetValues() => _values.Select(v => (T)v.Primitive).ToArray();

        public string[] GetNames() => _values.GetNames();

        public T Parse(string name) => (T)_values.Parse(name);

        /// <summary>
        /// Gives default(T) and false when the name is not found.
        /// </summary>
        public bool TryParse(string name, out T value)
        {
            var ok = _values.TryParse(name, out IConvertible v);
            value = ok ? (T)v : default;
            return ok;
        }

        public bool Contains(string name) => _values.Contains(name);

        public string ToString(T val) => _values.ToString(val);
    }
}
