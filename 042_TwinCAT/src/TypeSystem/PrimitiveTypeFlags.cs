namespace TwinCAT.TypeSystem
{
    using System;

    /// <summary>
    /// Flags describing the nature primitive types.
    /// </summary>
    [Flags]
    public enum PrimitiveTypeFlags
    {
        /// <summary>
        /// No flags set
        /// </summary>
        None = 0x00,

        /// <summary>
        /// System type
        /// </summary>
        System = 0x01,

        /// <summary>
        /// Unsigned type
        /// </summary>
        Unsigned = 0x02,

        /// <summary>
        /// Boolean type
        /// </summary>
        Bool = 0x04,

        /// <summary>
        /// Floating point type
        /// </summary>
        Float = 0x08,

        /// <summary>
        /// Date type
        /// </summary>
        Date = 0x10,

        /// <summary>
        /// Time type
        /// </summary>
        Time = 0x20,

        /// <summary>
        /// Numeric type
        /// </summary>
        Numeric = 0x40,

        /// <summary>
        /// Bitset type
        /// </summary>
        Bitset = 0x80,

        /// <summary>
        /// Unsigned mask
        /// </summary>
        MaskNumericUnsigned = Unsigned | Numeric,

        /// <summary>
        /// Date / Time mask
        /// </summary>
        MaskDateTime = Date | Time,

        /// <summary>
        /// Special type mask
        /// </summary>
        MaskSpecialType = System | Unsigned | Numeric
    }
}
