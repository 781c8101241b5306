/*
 * Converts managed values to and from ADS-encoded bytes by managed Type, with capability checks,
 * size queries and an Encoding.
 */
using System;
using System.Text;

namespace TwinCAT.TypeSystem
{
    public interface ITypeMarshaler
    {

        Encoding Encoding { get; }
        bool CanMarshal(Type type);
        bool CanMarshalValue(object value);
        int MarshalSize(Type type);

        int Marshal(object value, Encoding encoding, Span<byte> destination);
        /// <summary>
        /// Sizing that takes the value itself and an encoding.
        /// </summary>
        int MarshalValueSize(object value, Encoding encoding);

        /// <summary>
        /// Unmarshal message impl from ADS encoded typed
        /// </summary>
        int Unmarshal(Type type, ReadOnlySpan<byte> source, Encoding encoding, out object? value);
    }
}
