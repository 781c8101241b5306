/*
 * Converts between byte arrays and values: it yields an atomic value from bytes, and bytes from
 * hex or plain text with an optional culture, in both Try and direct forms. Empty supplies an
 * empty value.
 */
using System.Globalization;

namespace TwinCAT.Measurement.Engine.Value
{
    interface IValueConverter
    {
        object GetAtomicValue(byte[] value);

        bool TryFromHexString(string text, out byte[] value);
        byte[] FromHexString(string text);

        bool TryFromString(string text, out byte[] value);
        bool TryFromString(string text, out byte[] value, CultureInfo culture);
        byte[] FromString(string text);

        byte[] Empty { get; }
    }
}
