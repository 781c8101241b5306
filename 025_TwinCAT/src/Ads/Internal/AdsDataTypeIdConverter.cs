/*
 * Maps a type-system data type to its ADS data type id. Strings are told apart by their encoding,
 * and aliases follow their base type. Primitives map by the type code of their managed type, and
 * anything else falls back to ADST_BIGTYPE.
 */
using System;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.Internal
{
    /// <summary>
    /// The ADS data type id of a data type.
    /// </summary>
    internal static class AdsDataTypeIdConverter
    {
        internal static AdsDataTypeId GetId(IDataType type)
        {
            switch (type)
            {
                case IStringType s:
                    // UnicodeEncoding (UTF-16) gives ADST_WSTRING, and any other encoding gives
                    // ADST_STRING.
                    return s.Encoding is System.Text.UnicodeEncoding ? AdsDataTypeId.ADST_WSTRING : AdsDataTypeId.ADST_STRING;
                // An alias with a null base type skips this case and reaches default, which gives
                // ADST_BIGTYPE. Otherwise the recursion follows chains of aliases down to the
                // first type that is not an alias.
                case IAliasType alias when alias.BaseType is not null:
                    return GetId(alias.BaseType);
                case IPrimitiveType:
                    // A primitive that is not a DataType yields a null managed type.
                    // Type.GetTypeCode(null) returns TypeCode.Empty, which the discard arm maps to
                    // ADST_BIGTYPE. Char, Decimal and DateTime also land there.
                    return Type.GetTypeCode((type as DataType)?.ManagedType) switch
                    {
                        TypeCode.Boolean => AdsDataTypeId.ADST_BIT,
                        TypeCode.SByte => AdsDataTypeId.ADST_INT8,
                        TypeCode.Byte => AdsDataTypeId.ADST_UINT8,
                        TypeCode.Int16 => AdsDataTypeId.ADST_INT16,
                        TypeCode.UInt16 => AdsDataTypeId.ADST_UINT16,
                        TypeCode.Int32 => AdsDataTypeId.ADST_INT32,
                        TypeCode.UInt32 => AdsDataTypeId.ADST_UINT32,
                        TypeCode.Int64 => AdsDataTypeId.ADST_INT64,
                        TypeCode.UInt64 => AdsDataTypeId.ADST_UINT64,
                        TypeCode.Single => AdsDataTypeId.ADST_REAL32,
                        TypeCode.Double => AdsDataTypeId.ADST_REAL64,
                        _ => AdsDataTypeId.ADST_BIGTYPE,
                    };
                default:
                    return AdsDataTypeId.ADST_BIGTYPE;
            }
        }
    }
}
