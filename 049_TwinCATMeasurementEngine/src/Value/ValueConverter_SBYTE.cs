/*
 * Converts between text and the one-byte buffer used for signed 8-bit values. The sbyte is stored
 * by its bit pattern, and GetAtomicValue casts the first byte back to sbyte. On failure, the Try
 * methods return false with a zero byte instead of throwing.
 */
using System;
using System.Globalization;

namespace TwinCAT.Measurement.Engine.Value;

/// <summary>Implement <see cref="IValueConverter"/> for SBYTE with corresponding registered guid.</summary>
[TypeGuid("18071995-0000-0000-0000-000000000003", "SINT")]
public class ValueConverter_SBYTE : IValueConverter
{
    /// <inheritdoc />
    public object? GetAtomicValue(byte[] value) => (sbyte)value[0];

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
            value = this.Empty;
            return false;
        }
    }

    /// <inheritdoc />
    public byte[] FromHexString(string text)
    {
        // Hex is read as two's complement, so "FF" gives -1, stored as byte 255, and "80" gives
        // -128.
        var value = Convert.ToSByte(text, 16);
        return new[] { (byte)value };
    }

    /// <inheritdoc />
    public bool TryFromString(string text, out byte[] bytes) => TryFromString(text, out bytes, CultureInfo.CurrentCulture);

    /// <inheritdoc />
    public bool TryFromString(string text, out byte[] bytes, CultureInfo culture)
    {
        // Integer style allows surrounding whitespace and a leading sign, so "-5" parses and is
        // stored as 251.
        if (!SByte.TryParse(text, NumberStyles.Integer, culture, out var value))
        {
            bytes = this.Empty;
            return false;
        }

        bytes = new[] { (byte)value };
        return true;
    }

    /// <inheritdoc />
    public byte[] FromString(string text)
    {
        // Text outside -128..127, such as "200", throws OverflowException.
        var value = SByte.Parse(text);
        return new[] { (byte)value };
    }

    /// <inheritdoc />
    public byte[] Empty => new byte[1];
}
