namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Data types of analytics values. Codes below 16 are plain types; a string has 0x10 in the low five bits and its
    /// length above them (<see cref="EAlyDataTypeConverter.StringDataTypeWithLength"/>); the other codes are image types.
    /// </summary>
    public enum EAlyDataType : ushort
    {
        NotInitialized = 0,
        BOOL_ = 1,
        BYTE_ = 2,
        WORD_ = 3,
        DWORD_ = 4,
        SINT_ = 5,
        USINT_ = 6,
        INT_ = 7,
        UINT_ = 8,
        DINT_ = 9,
        UDINT_ = 10,
        LINT_ = 11,
        ULINT_ = 12,
        REAL_ = 13,
        LREAL_ = 14,
        LWORD_ = 15,
        STRING_ = 0x10,
        BIT_ = 0x11,
        IMAGE_ = 0x12,
        IMAGEDATA_ = 0x13,
        VNCONTAINER_ = 0x14,
    }

    /// <summary>
    /// Text helpers of the engine.
    /// </summary>
    public static class StringExtension
    {
        /// <summary>The data type a type name stands for.</summary>
        public static EAlyDataType EAlyDataTypeFromText(this string typeName) =>
            string.IsNullOrEmpty(typeName) ? EAlyDataType.NotInitialized : EAlyDataTypeConverter.FromTcTypeName(typeName);

        /// <summary>Only letters, digits and underscores remain.</summary>
        public static string RemoveSpecialCharacters(this string text) =>
            text == null ? string.Empty : new string(text.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());

        /// <summary>A value as invariant text (TRUE/FALSE for bools).</summary>
        public static string ConvertToText(this object value) => value switch
        {
            null => string.Empty,
            bool b => b ? "TRUE" : "FALSE",
            IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };
    }
}
