/*
 * Declares conversion between managed values and ADS-encoded bytes for a given IDataType, with
 * capability checks before conversion and a size query for sizing buffers.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Provides functions for marshaling and unmarshaling of ADS types
    /// </summary>
    public interface IDataTypeMarshaler
    {

        bool CanMarshal(IDataType type, Type valueType);

        bool CanMarshal(IDataType type, object value);
        int Unmarshal(IDataType type, System.Text.Encoding encoding, ReadOnlySpan<byte> source, Type valueType, out object value);
        int Marshal(IDataType type, System.Text.Encoding encoding, object value, Span<byte> destination);
        int MarshalSize(IDataType type);
        /// <summary>
        /// When this returns true, managed is not null, per NotNullWhen.
        /// </summary>
        bool TryGetManagedType(IDataType type, [NotNullWhen(true)] out Type? managed);
    }
}
