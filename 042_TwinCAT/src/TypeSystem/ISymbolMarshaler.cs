using System;
using System.ComponentModel;
using System.Dynamic;
using System.Text;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Provides functions for marshaling and unmarshaling of symbols
    /// </summary>
    public interface ISymbolMarshaler
    {

        /// <summary>
        /// Checks whether the value type can be marshaled
        /// </summary>
        bool CanMarshal(IAttributedInstance symbol, Type valueType);

        /// <summary>
        /// Unmarshals data of managed value type from ADS encoded typed
        /// </summary>
        int Unmarshal(IAttributedInstance type, ReadOnlySpan<byte> source, Type valueType, out object value);

        /// <summary>
        /// Converts a managed value of a <see cref="Type"/> to an ADS encoded
        /// byte array.
        /// </summary>
        int Marshal(IAttributedInstance symbol, object value, Span<byte> destination);

        /// <summary>
        /// Gets the marshal size of the given symbol
        /// </summary>
        int MarshalSize(IInstance symbol);

        /// <summary>
        ///  Gets the default encoding if no attribute is declared
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        Encoding DefaultValueEncoding { get; }
    }
}
