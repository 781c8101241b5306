namespace TwinCAT.TypeSystem
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using TwinCAT.Ads;

    /// <summary>
    /// Defines TwinCAT ADS symbol value change notification information
    /// </summary>
    public class ValueChangedEventArgs : ValueChangedBaseEventArgs
    {
        /// <summary>
        /// Can hold null even though the field is declared non-nullable. Value is declared nullable
        /// to match.
        /// </summary>
        private readonly object _value;

        [EditorBrowsable(EditorBrowsableState.Never)]
        public ValueChangedEventArgs(ISymbol symbol, object? value, DateTimeOffset timeStamp) : base(symbol, timeStamp)
        {
            _value = value;
        }

        /// <summary>
        /// Gets the value of value.
        /// </summary>
        public object? Value => _value;
    }
}
