using System;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents a generic type marshaler
    /// </summary>
    public interface IGenericTypeMarshaler : ITypeMarshaler
    {
        /// <summary>
        /// Generic overload that unmarshals directly into a value of type T.
        /// </summary>
        int Unmarshal<T>(ReadOnlySpan<byte> source, System.Text.Encoding encoding, out T value);
    }
}
