/*
 * Numeric codes for the category of a data type; 11 has no member, so the codes jump from String
 * (10) to Bitset (12).
 */
namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// The category of a data type.
    /// </summary>
    public enum DataTypeCategory
    {
        Unknown = 0,
        Primitive = 1,
        Alias = 2,
        Enum = 3,
        Array = 4,
        Struct = 5,
        FunctionBlock = 6,
        Program = 7,
        Function = 8,
        SubRange = 9,
        String = 10,
        Bitset = 12,
        Pointer = 13,
        Union = 14,
        Reference = 15,
        Interface = 16,
        BitArea = 17,
    }
}
