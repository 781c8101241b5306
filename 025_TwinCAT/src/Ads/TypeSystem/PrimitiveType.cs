/*
 * Describes a primitive type by its managed type. The size is the managed type's marshaled size,
 * except bool, which is one byte. PrimitiveFlags sorts it into bool, float, unsigned or signed
 * numeric.
 */
using System;
using System.Runtime.InteropServices;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// A primitive (numeric or BOOL) data type.
    /// </summary>
    public class PrimitiveType : DataType, IPrimitiveType
    {
        /// <summary>
        /// Marshal.SizeOf(typeof(bool)) is 4, because it marshals as a 4-byte Win32 BOOL, hence the
        /// explicit 1 for bool.
        /// </summary>
        public PrimitiveType(string name, Type managedType)
            : base(name, DataTypeCategory.Primitive, managedType == typeof(bool) ? 1 : Marshal.SizeOf(managedType), managedType)
        {
        }

        public PrimitiveTypeFlags PrimitiveFlags
        {
            get
            {
                var type = ManagedType;
                if (type == typeof(bool))
                {
                    return PrimitiveTypeFlags.Bool;
                }
                if (type == typeof(float) || type == typeof(double))
                {
                    return PrimitiveTypeFlags.Float | PrimitiveTypeFlags.Numeric;
                }
                if (type == typeof(byte) || type == typeof(ushort) || type == typeof(uint) || type == typeof(ulong))
                {
                    return PrimitiveTypeFlags.MaskNumericUnsigned;
                }
                // Every other managed type, such as sbyte, short, int or long, counts as signed
                // numeric.
                return PrimitiveTypeFlags.Numeric;
            }
        }
    }
}
