/*
 * Pairs a name with a value of the enum's base type, exposing it both boxed and as little endian
 * bytes of the type's size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A named value of an enum type.
    /// </summary>
    public class EnumValue<T> : IEnumValue where T : struct, IConvertible
    {
        public EnumValue(string name, T value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public T Value { get; }

        public object Primitive => Value;

        public byte[] RawValue
        {
            get
            {
                var data = new byte[Size];
                // The value is widened to 64 bits and its lowest Size bytes are taken low first.
                // For example, a ushort 0x0102 gives { 0x02, 0x01 }.
                var raw = Convert.ToUInt64(Value);
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = (byte)(raw >> (8 * i));
                }
                return data;
            }
        }

        public Type ManagedBaseType => typeof(T);

        /// <summary>
        /// Uses the unmanaged size of T, for example 2 for short and 4 for int.
        /// </summary>
        public int Size => System.Runtime.InteropServices.Marshal.SizeOf<T>();

        public ITypeAttributeCollection Attributes { get; } = new TypeAttributeCollection();

        public string Comment => string.Empty;

        public override string ToString() => Name;
    }
}
