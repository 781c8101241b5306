/*
 * Converts between text and the one-byte buffer used for unsigned 8-bit values. Decimal or
 * hexadecimal input becomes a single-element array, and GetAtomicValue reads that first byte back.
 * On failure, the Try methods return false with a fresh zero byte instead of throwing.
 */
using System;
using System.Globalization;

namespace TwinCAT.Measurement.Engine.Value;

/// <summary>Implement <see cref="IValueConverter"/> for Byte with corresponding registered guid.</summary>
[TypeGuid("18071995-0000-0000-0000-000000000001", "BYTE")]
[TypeGuid("18071995-0000-0000-0000-000000000002", "USINT")]
public class ValueConverter_Byte : IValueConverter
{
    /// <inheritdoc />
    public object? GetAtomicValue(byte[] value) => value[0];

    /// <inheritdoc />
    public bool TryFromHexString(string text, out byte[] value)
    {
        try
        {
            value = this.FromHexString(text);
            return true;
        }
        catch (Exception)
        {
            // Any exception from FromHexString lands here, such as a bad digit or a value above
            // FF.
            value = this.Empty;
            return false;
        }
    }

    /// <inheritdoc />
    public byte[] FromHexString(string text)
    {
        // Base 16 also accepts a 0x prefix, so "1F" gives 31, while "100" overflows and throws.
        var value = Convert.ToByte(text, 16);
        return new[] { value };
    }

    /// <inheritdoc />
    public bool TryFromString(string text, out byte[] bytes) => TryFromString(text, out bytes, CultureInfo.CurrentCulture);

    /// <inheritdoc />
    public bool TryFromString(string text, out byte[] bytes, CultureInfo culture)
    {
        // Only surrounding whitespace is allowed, so " 42 " parses to 42 but "-1" or "+5" fail.
        if (!Byte.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, culture, out var value))
        {
            bytes = this.Empty;
            return false;
        }

        bytes = new[] { value };
        return true;
    }

    /// <inheritdoc />
    public byte[] FromString(string text)
    {
        // Out-of-range text such as "256" throws rather than wrapping.
        var value = Byte.Parse(text);
        return new[] { value };
    }

    /// <inheritdoc />
    public byte[] Empty => new byte[1];
}
