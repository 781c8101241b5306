/*
 * Converts between .NET strings and zero-terminated byte strings in a given encoding. Output is
 * either sized to the text or laid into the fixed byte size of a string type. The terminator width
 * is the byte count of "\0" in the encoding: one for Latin-1 and two for UTF-16. Unmarshal scans
 * for the terminator in steps of that width. The ToByteArray methods size a buffer with
 * MarshalSize or ByteSize and then fill it through the matching Marshal.
 */
using System;
using System.Text;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Marshals strings as ADS/PLC strings: encoded bytes followed by a zero terminator
    /// (for string types of fixed length zero padded to the byte size of the type).
    /// </summary>
    public class StringMarshaler : IStringMarshaler
    {
        private readonly Encoding _encoding;
        private readonly StringConvertMode _mode;

        public StringMarshaler(Encoding encoding, StringConvertMode mode)
        {
            // A null encoding falls back to Latin-1.
            _encoding = encoding ?? DefaultEncoding;
            _mode = mode;
        }

        /// <summary>The encoding of PLC strings (STRING) if nothing else is given.</summary>
        public static Encoding DefaultEncoding => Encoding.Latin1;

        /// <summary>Zero terminated strings in the <see cref="DefaultEncoding"/>.</summary>
        public static StringMarshaler Default { get; } = new StringMarshaler(DefaultEncoding, StringConvertMode.ZeroTerminated);

        /// <summary>Zero terminated UTF-16 strings (WSTRING).</summary>
        public static StringMarshaler Unicode { get; } = new StringMarshaler(Encoding.Unicode, StringConvertMode.ZeroTerminated);

        public Encoding Encoding => _encoding;

        public StringConvertMode Mode => _mode;

        public int StringTerminatorSize => TerminatorSize(_encoding);

        private static int TerminatorSize(Encoding encoding) => encoding.GetByteCount("\0");

        /// <summary>
        /// Assumes every character takes one terminator width: 80 UTF-16 characters give (80 + 1) *
        /// 2 = 162 bytes.
        /// </summary>
        public int MarshalSize(Encoding encoding, int strLen) => (strLen + 1) * TerminatorSize(encoding);

        public int MarshalSize(string value) => _encoding.GetByteCount(value ?? string.Empty) + StringTerminatorSize;

        public int MarshalSize(IStringType stringType) => stringType.ByteSize;

        public int Marshal(string value, Span<byte> destination)
        {
            var count = _encoding.GetBytes(value ?? string.Empty, destination);
            // The zero terminator goes right after the encoded text, so destination must hold
            // both, as MarshalSize(value) computes.
            destination.Slice(count, StringTerminatorSize).Clear();
            return count + StringTerminatorSize;
        }

        public int Marshal(IStringType type, string value, Span<byte> destination)
        {
            var size = type.ByteSize;
            var target = destination.Slice(0, size);
            // Zeroing the whole area first makes every byte after the text act as terminator and
            // padding.
            target.Clear();
            var terminator = TerminatorSize(type.Encoding);
            var text = value ?? string.Empty;
            // The text is cut to the type's character length, and only size minus terminator bytes
            // can receive encoded text, so the final terminator bytes stay zero.
            if (text.Length > type.Length)
            {
                text = text.Substring(0, type.Length);
            }
            type.Encoding.GetBytes(text, target.Slice(0, size - terminator));
            return size;
        }

        public int Unmarshal(ReadOnlySpan<byte> source, Encoding encoding, out string value)
        {
            var terminator = TerminatorSize(encoding);
            int end = 0;
            // Stepping by the terminator width keeps two-byte terminators aligned to character
            // boundaries. If no terminator is found, the aligned part is decoded and the whole
            // source counts as consumed.
            while (end + terminator <= source.Length)
            {
                bool zero = true;
                for (int i = 0; i < terminator; i++)
                {
                    zero &= source[end + i] == 0;
                }
                if (zero)
                {
                    value = encoding.GetString(source.Slice(0, end));
                    return end + terminator;
                }
                end += terminator;
            }
            value = encoding.GetString(source.Slice(0, end));
            return source.Length;
        }

        public int Unmarshal(ReadOnlySpan<byte> source, out string value) => Unmarshal(source, _encoding, out value);

        public int Unmarshal(IStringType stringType, ReadOnlySpan<byte> source, out string value)
        {
            // Consumes the type's full byte size, or all of a shorter source, wherever the
            // terminator lies.
            var size = Math.Min(stringType.ByteSize, source.Length);
            Unmarshal(source.Slice(0, size), stringType.Encoding, out value);
            return size;
        }

        public byte[] ToByteArray(string value)
        {
            var data = new byte[MarshalSize(value)];
            Marshal(value, data);
            return data;
        }

        public byte[] ToByteArray(IStringType type, string value)
        {
            var data = new byte[type.ByteSize];
            Marshal(type, value, data);
            return data;
        }
    }
}
