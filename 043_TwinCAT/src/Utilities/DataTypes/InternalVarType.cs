/*
 * Lists variable type codes as an enum whose members carry attributes, and those attributes hold
 * all the data: bit width, data-type category, zero or more IEC type names, a display caption and
 * the matching .NET type where there is one. No method is declared here, so the values can only be
 * read from each member's attribute metadata through reflection. Every member has an explicit
 * number, so gaps in the numbering are deliberate and reordering the declarations changes no
 * value. The System namespace is needed for the typeof(Int16), typeof(Single) and similar
 * arguments, which use framework type names rather than C# keywords.
 */
using System;

namespace TwinCAT.Utilities.DataTypes
{
    /// <summary>
    /// No underlying type is given, so it is int; the largest value, 1879064576, is below
    /// int.MaxValue (2147483647) and fits. A new member added without a value would take the
    /// previous value plus one, so one added after Double = 11 would become 12. Each non-empty IEC
    /// name appears on exactly one member, so a lookup from a non-empty IEC name to a member is
    /// unambiguous.
    /// </summary>
    public enum InternalVarType
    {
        /// <summary>
        /// Zero makes Unknown the default(InternalVarType), which is also the value an
        /// uninitialised field holds and the value Enum.TryParse writes to its out parameter when
        /// parsing fails. It still declares a BitSize of 1.
        /// </summary>
        [BitSize(1),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        Unknown = 0,
        /// <summary>
        /// This 1-bit member maps to bool, while Bit8 below carries the IEC name BOOL with 8 bits
        /// and byte, so IEC BOOL does not resolve to this member.
        /// </summary>
        [BitSize(1),TypeCategory(TypeSystem.DataTypeCategory.Primitive), IecName("BIT"), VarTypeCaption(""), SystemType(typeof(bool))]
        Bit = 1,
        [BitSize(8),TypeCategory(TypeSystem.DataTypeCategory.Primitive), IecName("SINT"), VarTypeCaption(""), SystemType(typeof(sbyte))]
        Int8 = 2,
        /// <summary>
        /// byte is the .NET type of five members: UInt8, Bit8, BitArr8, HiddenByte and BYTE. A
        /// reverse lookup from System.Type to a member therefore has to choose among them, for
        /// example by category.
        /// </summary>
        [BitSize(8),TypeCategory(TypeSystem.DataTypeCategory.Primitive), IecName("USINT"), VarTypeCaption(""), SystemType(typeof(byte))]
        UInt8 = 3,
        [BitSize(16),TypeCategory(TypeSystem.DataTypeCategory.Primitive), IecName("INT"), VarTypeCaption(""), SystemType(typeof(Int16))]
        Int16 = 4,
        [BitSize(16),TypeCategory(TypeSystem.DataTypeCategory.Primitive), IecName("UINT"), VarTypeCaption(""), SystemType(typeof(UInt16))]
        UInt16 = 5,
        /// <summary>
        /// IecName is applied twice here, TIME and DINT, so both names resolve to Int32. Readers
        /// must enumerate every IecName attribute, because Attribute.GetCustomAttribute, which asks
        /// for a single instance, throws AmbiguousMatchException on this member.
        /// </summary>
        [BitSize(32),TypeCategory(TypeSystem.DataTypeCategory.Primitive), IecName("TIME"), IecName("DINT"), VarTypeCaption(""), SystemType(typeof(Int32))]
        Int32 = 6,
        [BitSize(32),TypeCategory(TypeSystem.DataTypeCategory.Primitive), IecName("UDINT"), VarTypeCaption(""), SystemType(typeof(UInt32))]
        UInt32 = 7,
        /// <summary>
        /// Int64 and UInt64 have a .NET type but an empty IEC name, so they cannot be found by IEC
        /// name, only by value or by SystemType.
        /// </summary>
        [BitSize(64),TypeCategory(TypeSystem.DataTypeCategory.Primitive), IecName(""), VarTypeCaption(""), SystemType(typeof(Int64))]
        Int64 = 8,
        [BitSize(64),TypeCategory(TypeSystem.DataTypeCategory.Primitive), IecName(""), VarTypeCaption(""), SystemType(typeof(UInt64))]
        UInt64 = 9,
        /// <summary>
        /// Float and Double map to Single (REAL, 32 bits) and Double (LREAL, 64 bits).
        /// </summary>
        [BitSize(32),TypeCategory(TypeSystem.DataTypeCategory.Primitive), IecName("REAL"), VarTypeCaption(""), SystemType(typeof(Single))]
        Float = 10,
        [BitSize(64),TypeCategory(TypeSystem.DataTypeCategory.Primitive), IecName("LREAL"), VarTypeCaption(""), SystemType(typeof(Double))]
        Double = 11,
        /// <summary>
        /// Int24 and UInt24 are 24 bits wide with no SystemType, since .NET has no built-in 24-bit
        /// integer type.
        /// </summary>
        [BitSize(24),TypeCategory(TypeSystem.DataTypeCategory.Primitive), IecName(""), VarTypeCaption(""), SystemType(null)]
        Int24 = 21,
        [BitSize(24),TypeCategory(TypeSystem.DataTypeCategory.Primitive), IecName(""), VarTypeCaption(""), SystemType(null)]
        UInt24 = 22,
        /// <summary>
        /// Bit2 to Bit7 use values 23 to 28, and the width is always the value minus 21: Bit5 = 26
        /// gives 26 − 21 = 5 bits. They are Bitset members with no .NET type.
        /// </summary>
        [BitSize(2),TypeCategory(TypeSystem.DataTypeCategory.Bitset), IecName(""), VarTypeCaption(""), SystemType(null)]
        Bit2 = 23,
        [BitSize(3),TypeCategory(TypeSystem.DataTypeCategory.Bitset), IecName(""), VarTypeCaption(""), SystemType(null)]
        Bit3 = 24,
        [BitSize(4),TypeCategory(TypeSystem.DataTypeCategory.Bitset), IecName(""), VarTypeCaption(""), SystemType(null)]
        Bit4 = 25,
        [BitSize(5),TypeCategory(TypeSystem.DataTypeCategory.Bitset), IecName(""), VarTypeCaption(""), SystemType(null)]
        Bit5 = 26,
        [BitSize(6),TypeCategory(TypeSystem.DataTypeCategory.Bitset), IecName(""), VarTypeCaption(""), SystemType(null)]
        Bit6 = 27,
        [BitSize(7),TypeCategory(TypeSystem.DataTypeCategory.Bitset), IecName(""), VarTypeCaption(""), SystemType(null)]
        Bit7 = 28,
        /// <summary>
        /// BitArr4 has the same 4-bit width as Bit4 but is in the Array category rather than
        /// Bitset.
        /// </summary>
        [BitSize(4),TypeCategory(TypeSystem.DataTypeCategory.Array), IecName(""), VarTypeCaption(""), SystemType(null)]
        BitArr4 = 29,
        /// <summary>
        /// Bit8 and BitArr8 share 8 bits and byte but differ in category, Primitive versus Array,
        /// so the category is what tells them apart.
        /// </summary>
        [BitSize(8),TypeCategory(TypeSystem.DataTypeCategory.Primitive), IecName("BOOL"), VarTypeCaption(""), SystemType(typeof(byte))]
        Bit8 = 31,
        [BitSize(8),TypeCategory(TypeSystem.DataTypeCategory.Array), IecName(""), VarTypeCaption(""), SystemType(typeof(byte))]
        BitArr8 = 32,
        /// <summary>
        /// HiddenByte has a width and a .NET type but the Unknown category, so code that filters on
        /// category alone would skip it.
        /// </summary>
        [BitSize(8),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(typeof(byte))]
        HiddenByte = 33,
        /// <summary>
        /// BitArr16 uses ushort and BITARR32 uses uint, matching their 16 and 32 bit widths.
        /// </summary>
        [BitSize(16),TypeCategory(TypeSystem.DataTypeCategory.Array), IecName(""), VarTypeCaption(""), SystemType(typeof(ushort))]
        BitArr16 = 34,
        [BitSize(32),TypeCategory(TypeSystem.DataTypeCategory.Array), IecName(""), VarTypeCaption(""), SystemType(typeof(uint))]
        BITARR32 = 35,
        /// <summary>
        /// Each array width is the element count of the inclusive IEC range times the element
        /// width: [0..1] OF UINT gives (1 − 0 + 1) × 16 = 32 bits, and [0..1] OF UDINT gives 2 × 32
        /// = 64.
        /// </summary>
        [BitSize(2*16),TypeCategory(TypeSystem.DataTypeCategory.Array), IecName("ARRAY [0..1] OF UINT"), VarTypeCaption(""), SystemType(null)]
        UINT16ARR2 = 36,
        [BitSize(2*32),TypeCategory(TypeSystem.DataTypeCategory.Array), IecName("ARRAY [0..1] OF UDINT"), VarTypeCaption(""), SystemType(null)]
        UINT32ARR2 = 37,
        [BitSize(2*8),TypeCategory(TypeSystem.DataTypeCategory.Array), IecName("ARRAY [0..1] OF USINT"), VarTypeCaption(""), SystemType(null)]
        UINT8ARR2 = 38,
        /// <summary>
        /// [0..3] OF USINT gives 4 × 8 = 32 bits, the same width as BITARR32, although neither of
        /// these members has a SystemType that matches the other's.
        /// </summary>
        [BitSize(4*8),TypeCategory(TypeSystem.DataTypeCategory.Array), IecName("ARRAY [0..3] OF USINT"), VarTypeCaption(""), SystemType(null)]
        UINT8ARR4 = 39,
        /// <summary>
        /// BYTE, WORD, DWORD and LWORD use the same .NET types as UInt8, UInt16, UInt32 and UInt64
        /// but are in the Bitset category, so the category separates bit-pattern types from numeric
        /// types of equal width.
        /// </summary>
        [BitSize(8),TypeCategory(TypeSystem.DataTypeCategory.Bitset), IecName("BYTE"), VarTypeCaption(""), SystemType(typeof(byte))]
        BYTE = 41,
        [BitSize(16),TypeCategory(TypeSystem.DataTypeCategory.Bitset), IecName("WORD"), VarTypeCaption(""), SystemType(typeof(ushort))]
        WORD = 42,
        /// <summary>
        /// DWORD carries three IEC names (DWORD, DT and DATE_AND_TIME), so all three resolve to a
        /// 32-bit uint member. Its IecName attributes must be enumerated in the same way as those
        /// on Int32.
        /// </summary>
        [BitSize(32),TypeCategory(TypeSystem.DataTypeCategory.Bitset), IecName("DWORD"), IecName("DT"), IecName("DATE_AND_TIME"), VarTypeCaption(""), SystemType(typeof(uint))]
        DWORD = 43,
        [BitSize(64),TypeCategory(TypeSystem.DataTypeCategory.Bitset), IecName("LWORD"), VarTypeCaption(""), SystemType(typeof(ulong))]
        LWORD = 44,
        /// <summary>
        /// [0..5] OF USINT gives 6 × 8 = 48 bits.
        /// </summary>
        [BitSize(6*8),TypeCategory(TypeSystem.DataTypeCategory.Array), IecName("ARRAY [0..5] OF USINT"), VarTypeCaption(""), SystemType(null)]
        UINT8ARR6 = 47,
        /// <summary>
        /// ENUM is fixed at 2 × 8 = 16 bits. It is one of only three members with a non-empty
        /// caption, the others being STRING and VARTYPE_AMS_ADDR.
        /// </summary>
        [BitSize(2*8),TypeCategory(TypeSystem.DataTypeCategory.Enum), IecName("Enum"), VarTypeCaption("Enumeration"), SystemType(null)]
        ENUM = 48,
        /// <summary>
        /// STRING holds the only negative BitSize in the enum. Any code that sums, divides or
        /// allocates by BitSize needs a separate case for it, just as it does for the many members
        /// whose size is 0.
        /// </summary>
        [BitSize(-1),TypeCategory(TypeSystem.DataTypeCategory.String), IecName("STRING"), VarTypeCaption("Generic String"), SystemType(typeof(string))]
        STRING = 49,
        /// <summary>
        /// 1024 bits equals 128 bytes for both axle struct members, which also carry their own
        /// names as IEC names.
        /// </summary>
        [BitSize(1024),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName("NCTOPLC_AXLESTRUCT"), VarTypeCaption(""), SystemType(null)]
        NCTOPLC_AXLESTRUCT = 50,
        [BitSize(1024),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName("PLCTONC_AXLESTRUCT"), VarTypeCaption(""), SystemType(null)]
        PLCTONC_AXLESTRUCT = 51,
        /// <summary>
        /// A BitSize of 0 appears on many Struct, Array and Unknown members from here on, so for
        /// those members the attribute gives no usable width.
        /// </summary>
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Array), IecName(""), VarTypeCaption(""), SystemType(null)]
        YPE_PLCTONC_AXLESTRUCT_ARR = 52,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        NCENCODERIN = 53,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        NCENCODEROUT = 54,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        NCDRIVEIN_OLD = 55,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        NCDRIVEOUT_OLD = 56,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        NCDRIVEIN = 57,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        NCDRIVEOUT = 58,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        NCDRIVEOUT_TWOSPEED = 59,
        /// <summary>
        /// Values 60 to 62 declare 150 bits each, while the channel struct members from 63 onwards
        /// declare 0.
        /// </summary>
        [BitSize(150),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        NCTOPLC_CHANNELSTRUCT = 60,
        [BitSize(150),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        PLCTONC_CHANNELSTRUCT = 61,
        [BitSize(150),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        INTERNAL_NCTOPLC_CHANNELSTRUCT_1 = 62,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        INTERNAL_NCTOPLC_CHANNELSTRUCT_2 = 63,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        INTERNAL_NCTOPLC_CHANNELSTRUCT_3 = 64,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        INTERNAL_PLCTONC_CHANNELSTRUCT_1 = 65,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        INTERNAL_PLCTONC_CHANNELSTRUCT_2 = 66,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        NCDRIVEOUT_STEPPER = 67,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        NCTOPLC_AXLESTRUCT2 = 68,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        LINEENCOUT = 70,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        LINEWSGOUT = 71,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        LINEWZOUT = 72,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        LINEOVENCIN = 73,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        LINEOVENCOUT = 74,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        LINEWZHSOUT = 75,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_FCXXXX_DEBUG = 81,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_FCXXXX_CDL = 82,
        /// <summary>
        /// 16 × 8 = 128 bits. The IEC range [0..15] gives 16 elements, but the member declares the
        /// Unknown category rather than Array.
        /// </summary>
        [BitSize(16*8),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName("ARRAY [0..15] OF VARTYPE_FCXXXX_CDL"), VarTypeCaption(""), SystemType(null)]
        VARTYPE_FCXXXX_CDL_ARRAY = 83,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_FCXXXX_CDL_INFO = 84,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_FCXXXX_GLOBALSTATE = 85,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_FC310X_CDLINFO = 86,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        BX_KBUS_STATE = 87,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_CANQUEUE = 88,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_CANMESSAGE = 89,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        ENUM_PLC = 90,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_FC310X_PARA_IND = 100,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_FC310X_PARA_DESC_IND = 101,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_FC310X_PARA_DESC_IND_ARRAY = 102,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_FC310X_PARA_RES = 103,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_FC310X_PARA_DESC_RES = 104,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_FC310X_PARA_DESC_RES_ARRAY = 105,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_ECAT_HEAD = 110,
        /// <summary>
        /// 8 × 8 = 64 bits in the Struct category, and its caption and IEC name are the same
        /// string.
        /// </summary>
        [BitSize(8*8),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName("AMSADDRESS"), VarTypeCaption("AMSADDRESS"), SystemType(null)]
        VARTYPE_AMS_ADDR = 120,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_NCTOPLC_AXLESTRUCT4 = 140,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_PLCTONC_AXLESTRUCT2 = 141,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_NCTOPLC_CHANNELSTRUCT2 = 142,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPEINTERNAL_NCTOPLC_CHANNELSTRUCT_4 = 143,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPEINTERNAL_NCTOPLC_CHANNELSTRUCT_5 = 144,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPEINTERNAL_NCTOPLC_CHANNELSTRUCT_6 = 145,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPEINTERNAL_NCTOPLC_CHANNELSTRUCT_7 = 146,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_NCDRIVEIN2 = 147,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_NCDRIVEOUT2 = 148,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Struct), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_NCTOPLC_CHANNELSTRUCT3 = 149,
        /// <summary>
        /// From 150 to 156 every member declares Unknown with size 0, even where the name suggests
        /// a struct.
        /// </summary>
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_NCTOPLC_AXLESTRUCT_STATE = 150,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_PLCTONC_AXLESTRUCT_CTRL = 151,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_NCTOPLC_AXLESTRUCT_OPMODE = 152,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_NCENCODERIN2 = 153,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_NCENCODEROUT2 = 154,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_PLCTONC_CHANNELSTRUCT2 = 155,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        VARTYPE_PLCTONC_AXLESTRUCT3 = 156,
        /// <summary>
        /// Values 201 to 204 continue the numbering after a gap from 156, and all four have size 0
        /// with the Unknown category.
        /// </summary>
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        ISGAXISIN = 201,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        ISGAXISOUT = 202,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        ISGCHNIN = 203,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        ISGCHNOUT = 204,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Array), IecName(""), VarTypeCaption(""), SystemType(null)]
        BYTEARRAY = 1879052288,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Array), IecName(""), VarTypeCaption(""), SystemType(null)]
        WORDARRAY = 1879056384,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.String), IecName(""), VarTypeCaption(""), SystemType(null)]
        BYTESTRING = 1879060480,
        [BitSize(0),TypeCategory(TypeSystem.DataTypeCategory.Unknown), IecName(""), VarTypeCaption(""), SystemType(null)]
        WORDSTRING = 1879064576,
    }
}
