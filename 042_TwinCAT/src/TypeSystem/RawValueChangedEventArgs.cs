namespace TwinCAT.TypeSystem
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using TwinCAT.Ads;

    /// <summary>
    /// Defines TwinCAT ADS symbol value change notification information
    /// </summary>
    public class RawValueChangedEventArgs : ValueChangedBaseEventArgs
    {
        /// <summary>
        /// ReadOnlyMemory is a view and not a copy, so these bytes are only as stable as the buffer
        /// behind them.
        /// </summary>
        private readonly ReadOnlyMemory<byte> _value;

        [EditorBrowsable(EditorBrowsableState.Never)]
        public RawValueChangedEventArgs(ISymbol symbol, ReadOnlyMemory<byte> value, DateTimeOffset timeStamp) : base(symbol, timeStamp)
        {
            _value = value;
        }

        /// <summary>
        /// Gets the value of value.
        /// </summary>
        public ReadOnlyMemory<byte> Value => _value;
    }
}
