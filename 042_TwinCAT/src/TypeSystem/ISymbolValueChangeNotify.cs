using System.ComponentModel;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents a value changed notifier
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface ISymbolValueChangeNotify
    {
        /// <summary>
        /// Raises the internal value event
        /// </summary>
        void OnRawValueChanged(RawValueChangedEventArgs args);
        /// <summary>
        /// Raises the value changed event. OnRawValueChanged covers the raw value instead.
        /// </summary>
        void OnValueChanged(ValueChangedEventArgs args);
    }
}
