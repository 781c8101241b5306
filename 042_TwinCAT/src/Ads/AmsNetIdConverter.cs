/*
 * Lets TypeConverter-based consumers turn a string into an AmsNetId through AmsNetId.Parse, and an
 * AmsNetId back into its string through ToString. Every other source or destination type falls
 * back to the base TypeConverter behaviour.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Converts an <see cref="AmsNetId"/> from and to its string form (used by the configuration binder).
    /// </summary>
    public class AmsNetIdConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
            => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        /// <summary>
        /// A string that Parse rejects fails with whatever Parse throws; non-string values go to
        /// the base class, which throws NotSupportedException.
        /// </summary>
        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
            => value is string s ? AmsNetId.Parse(s) : base.ConvertFrom(context, culture, value);

        /// <summary>
        /// Only an AmsNetId converted to string is handled here; a null value or any other
        /// destination goes to the base conversion.
        /// </summary>
        public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
            => destinationType == typeof(string) && value is AmsNetId id ? id.ToString() : base.ConvertTo(context, culture, value, destinationType);
    }
}
