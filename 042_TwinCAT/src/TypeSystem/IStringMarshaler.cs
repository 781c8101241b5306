using System;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Provides functions for string marshalling
    /// </summary>
    public interface IStringMarshaler
    {

        /// <summary>
        /// Gets the terminator length of the string
        /// </summary>
        int StringTerminatorSize { get; }

        /// <summary>
        /// Gets the maximum marshalled size in bytes for the specified number of characters, including the trailing zero
        /// </summary>
        int MarshalSize(System.Text.Encoding encoding, int strLen);

        /// <summary>
        /// Gets the marshalled size of the specified string, including the trailing zero.
        /// </summary>
        int MarshalSize(string value);

        /// <summary>
        /// Gets the marshalled size of the specific string type, including the trailing zero
        /// </summary>
        int MarshalSize(IStringType stringType);

        /// <summary>
        /// Marshals the specified string to an array of bytes
        /// </summary>
        int Marshal(string value, Span<byte> destination);
        /// <summary>
        /// Marshals the string using the length and encoding of the given string type.
        /// </summary>
        int Marshal(IStringType type, string value, Span<byte> destination);
        /// <summary>
        /// Unmarshals a string from source using the given encoding.
        /// </summary>
        int Unmarshal(ReadOnlySpan<byte> source, System.Text.Encoding encoding, out string value);
        /// <summary>
        /// Unmarshals a string without an explicit encoding.
        /// </summary>
        int Unmarshal(ReadOnlySpan<byte> source, out string value);
        /// <summary>
        /// Unmarshals a string of the given string type.
        /// </summary>
        int Unmarshal(IStringType stringType, ReadOnlySpan<byte> source, out string value);
        /// <summary>
        /// Returns the marshaled bytes of the string as an array.
        /// </summary>
        byte[] ToByteArray(string value);
        /// <summary>
        /// Takes length and encoding from the given string type.
        /// </summary>
        byte[] ToByteArray(IStringType type, string value);
    }
}
