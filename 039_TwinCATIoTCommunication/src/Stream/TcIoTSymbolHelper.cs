/*
 * Classifies TwinCAT symbols and types for .NET handling. It decides whether a type maps onto a
 * .NET base type, and derives the type's byte size, numeric traits, array dimensions and a
 * System.TypeCode. Aliases and arrays are followed recursively through ResolveBaseType until a
 * pointer, primitive, string, struct or other category is reached. GetTypeInformation calls
 * GetDelegateInformation first and then passes its flags to GetTypeCode, which picks a code from
 * those flags and the byte size.
 */
using Privalix.TwinCAT.TypeSystem;
using System;
using TwinCAT.IoT.Communication.TypeSystem;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// Provides a set of static helper methods for TwinCAT IoT communication streams.
    /// </summary>
    /// <remarks>This class includes utility methods for working with TwinCAT IoT data, focusing on type
    /// resolution, size determination, and type categorization. All methods are intended for use in TwinCAT
    /// integration scenarios, particularly for symbol enumeration and type introspection.</remarks>
    internal static class TcIoTSymbolHelper
    {
        /// <summary>
        /// Discards the array result, so this is also true for an array whose element is a base
        /// type.
        /// </summary>
        public static bool IsDotNetBaseType(this ITcSymbol Symbol) => Symbol.IsDotNetBaseType(out bool _);

        public static bool IsDotNetBaseType(this ITcSymbol Symbol,out bool IsArray)
            => Symbol.Type.IsDotNetBaseType(out IsArray);

        public static bool IsDotNetBaseType(this ITcType Type, out bool IsArray) => Type.IsDotNetBaseType(true,out IsArray);

        /// <summary>
        /// AllowArray is false only on the recursive call made for an array's element, so an array
        /// whose element type is itself an array returns false, while IsArray still reports true.
        /// Struct and any category not checked below return false.
        /// </summary>
        private static bool IsDotNetBaseType(this ITcType Type,bool AllowArray, out bool IsArray)
        {
            IsArray = default;
            if (Type.TypeCategory == TcTypeCategory.Pointer)
                return true;
            if (Type.TypeCategory == TcTypeCategory.Array)
            {
                IsArray = true;
                if (!AllowArray)
                    return false;
                // The element's own IsArray is discarded, so the outer IsArray stays true.
                // Example: an array of arrays of INT reaches the Array branch again with
                // AllowArray false and returns false.
                return Type.ResolveBaseType().IsDotNetBaseType(false,out _);
            }
            if (Type.TypeCategory == TcTypeCategory.Alias)
                return Type.ResolveBaseType().IsDotNetBaseType(AllowArray,out IsArray);
            if (Type.TypeCategory == TcTypeCategory.Primitive)
                return true;
            if (Type.TypeCategory == TcTypeCategory.alString)
                return true;
            return false;
        }

        public static void GetTypeInformation(this ITcSymbol Symbol,
            out ArrayDimensions ArrayDimensions,
            out long ByteSize,
            out bool IsStruct, out bool IsString, out bool IsWString,
            out TypeCode TypeCode)
        {
            Symbol.GetDelegateInformation(
                       out ByteSize,
                       out var IsFloatingPoint,
                       out var IsSigned,
                       out var IsBool,
                       out ArrayDimensions,
                       out IsStruct, out IsString, out IsWString);

            // String and WString both map to TypeCode.String.
            TypeCode = GetTypeCode(ByteSize, IsFloatingPoint,  IsSigned,  IsBool,  IsStruct, IsString || IsWString);
        }

        /// <summary>
        /// The checks run in a fixed order: struct beats string, string beats bool, and bool beats
        /// the numeric cases. Example: floating point with 8 bytes gives Double, signed with 2
        /// bytes gives Int16, and unsigned with 3 bytes gives Empty, which marks that no code
        /// matches.
        /// </summary>
        private static TypeCode GetTypeCode(long ByteSize,
           bool IsFloatingPoint,
           bool IsSigned,
           bool IsBool,
           bool isStruct, bool IsString)
        {
            if (isStruct)
                return TypeCode.Object;
            if (IsString)
                return TypeCode.String;
            if (IsBool)
                return TypeCode.Boolean;
            if (IsFloatingPoint)
            {
                // Floating-point sizes other than 4 or 8 fall through to Empty.
                if(ByteSize == 8)
                    return TypeCode.Double;
                else if(ByteSize == 4)
                    return TypeCode.Single;
                return TypeCode.Empty;
            }
            else if (IsSigned)
            {
                switch (ByteSize)
                {
                    case sizeof(SByte):
                        return TypeCode.SByte;
                    case sizeof(Int16):
                        return TypeCode.Int16;
                    case sizeof(Int32):
                        return TypeCode.Int32;
                    case sizeof(Int64):
                        return TypeCode.Int64;
                    default:
                        return TypeCode.Empty;
                }
            }
            else
            {
                switch (ByteSize)
                {
                    case sizeof(Byte):
                        return TypeCode.Byte;
                    case sizeof(UInt16):
                        return TypeCode.UInt16;
                    case sizeof(UInt32):
                        return TypeCode.UInt32;
                    case sizeof(UInt64):
                        return TypeCode.UInt64;
                    default:
                        return TypeCode.Empty;
                }
            }
        }

        public static void GetDelegateInformation(this ITcSymbol Symbol,
            out long ByteSize,
            out bool IsFloatingPoint,
            out bool IsSigned,
            out bool IsBool,
            out ArrayDimensions ArrayDimensions,
           out bool IsStruct, out bool IsString, out bool IsWString)
            => Symbol.Type.GetDelegateInformation(out  ByteSize, out  IsFloatingPoint, out  IsSigned, out  IsBool, out  ArrayDimensions,  out  IsStruct, out  IsString, out  IsWString);


        /// <summary>
        /// All flags that some branch may leave unset are initialised first, so each branch only
        /// sets what differs. ArrayDimensions stays default except in the Array branch or when an
        /// alias resolves to an array.
        /// </summary>
        public static void GetDelegateInformation(this ITcType Type,
            out long ByteSize,
            out bool IsFloatingPoint, 
            out bool IsSigned, 
            out bool IsBool,
            out ArrayDimensions ArrayDimensions,
            out bool IsStruct, out bool IsString, out bool IsWString)
        {
            IsBool = false;
            IsStruct = false;
            IsString= false;
            IsWString = false;
            ArrayDimensions = default;


            if (Type.TypeCategory == TcTypeCategory.Pointer)
            {
                ByteSize = Type.GetByteSize();
                TcTypeFlags flags = Type.TypeFlags;
                IsFloatingPoint = flags.IsFloatingPoint();
                IsSigned = flags.IsSigned();
                // Only the pointer branch reads IsBool from the OnOff flag. IsStruct and the
                // string flags stay false.
                IsBool = flags.IsBitType();
            }
            else if (Type.TypeCategory == TcTypeCategory.Array)
            {
                // Size and flags are taken from the element, so ByteSize is the element's size
                // rather than the whole array's. The element's dims, which are non-default when
                // the element is itself an array, are combined with this type's ArrayInfos.
                Type.ResolveBaseType().GetDelegateInformation(out ByteSize,out IsFloatingPoint, out IsSigned, out IsBool, out var dims, out  IsStruct,out IsString,out IsWString);
                ArrayDimensions = new ArrayDimensions(Type.ArrayInfos,dims);
            }
            else if (Type.TypeCategory == TcTypeCategory.Alias)
            {
                Type.ResolveBaseType().GetDelegateInformation(out ByteSize, out IsFloatingPoint, out IsSigned, out IsBool, out ArrayDimensions, out IsStruct,out IsString,out IsWString);
            }
            else if (Type.TypeCategory == TcTypeCategory.alString)
            {
                ByteSize = Type.GetByteSize();
                IsString = true;
                IsFloatingPoint = false;
                IsSigned = false;
            }
            else if (Type.TypeCategory == TcTypeCategory.wString)
            {
                ByteSize = Type.GetByteSize();
                IsWString = true;
                IsFloatingPoint = false;
                IsSigned = false;
            }
            else if (Type.TypeCategory == TcTypeCategory.Struct)
            {
                ByteSize = Type.GetByteSize();
                IsStruct = true;
                IsFloatingPoint = false;
                IsSigned = false;
            }
            else if (Type.TypeCategory == TcTypeCategory.Primitive && Type.Name == "BOOL")
            {
                // BOOL is matched by name and given a fixed size of 1 without calling GetByteSize.
                ByteSize = 1;
                IsFloatingPoint = false;
                IsSigned = false;
                IsBool = true;
            }
            else
            {
                // Other primitives and any remaining category use their size and flags. IsBool
                // stays false here, unlike in the pointer branch.
                ByteSize = Type.GetByteSize();
                TcTypeFlags flags = Type.TypeFlags;
                IsFloatingPoint = flags.IsFloatingPoint();
                IsSigned = flags.IsSigned();
            }
        }

        /// <summary>
        /// Each helper is true only when every bit of the tested flag is set.
        /// </summary>
        private static bool IsFloatingPoint(this TcTypeFlags Flags) => (Flags & TcTypeFlags.Float) == TcTypeFlags.Float;
        private static bool IsSigned(this TcTypeFlags Flags) => (Flags & TcTypeFlags.Signed) == TcTypeFlags.Signed;
        private static bool IsBitType(this TcTypeFlags flags) => (flags & TcTypeFlags.OnOff) == TcTypeFlags.OnOff;
    }
}
