/*
 * Immutable description of one enumeration entry, copied from an ITcEnumInfo or given field by
 * field, with Value as invariant-culture text of the signed or unsigned value.
 */
using System;
using System.Globalization;
using Privalix.TwinCAT.TypeSystem;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    ///     Provides access to an enumerator.
    /// </summary>
    public sealed class EnumInfo
    {
        /// <summary>
        /// A null argument throws; Text and Comment can still be null when the source's inner text
        /// objects are, whereas the other constructor replaces null with empty strings.
        /// </summary>
        internal EnumInfo(ITcEnumInfo enumInfo)
        {
            if (enumInfo == null)
                throw new ArgumentNullException(nameof(enumInfo));

            Text = enumInfo?.Text?.Text;
            Comment = enumInfo?.Comment?.Text;
            HexDigitCount = (uint)(enumInfo?.HexDigitCount ?? 0);
            IsDefaultValue = enumInfo?.IsDefaultValue ?? false;
            IsSigned = enumInfo?.IsSigned ?? false;
            SignedValue = enumInfo?.SignedValue ?? 0;
            UnsignedValue = enumInfo?.UnsignedValue ?? 0;
        }
                
        internal EnumInfo(string text, string comment, uint hexDigitCount, bool isDefaultValue, bool isSigned, long signedValue, ulong unsignedValue)
        {
            Text = text ?? string.Empty;
            Comment = comment ?? string.Empty;
            HexDigitCount = hexDigitCount;
            IsDefaultValue = isDefaultValue;
            IsSigned = isSigned;
            SignedValue = signedValue;
            UnsignedValue = unsignedValue;
        }
                
        public string Text { get; }

        public string Comment { get; }

        public uint HexDigitCount { get; }

        public bool IsDefaultValue { get; }

        public bool IsSigned { get; }

        public long SignedValue { get; }

        public ulong UnsignedValue { get; }

        /// <summary>
        /// IsSigned picks the representation: a signed value of -5 gives "-5", and otherwise the
        /// unsigned value is printed.
        /// </summary>
        public string Value => IsSigned ? SignedValue.ToString(CultureInfo.InvariantCulture) : UnsignedValue.ToString(CultureInfo.InvariantCulture);

    }
}
