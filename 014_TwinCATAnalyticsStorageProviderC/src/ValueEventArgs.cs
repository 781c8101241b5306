using System;

namespace TwinCAT.Analytics.StorageProvider.Communication
{
    /// <summary>
    /// This class holds informations about a event with a value
    /// </summary>
    /// <typeparam name="T">Generic</typeparam>
    public class ValueEventArgs<T> : EventArgs
    {
        /// <summary>
        /// Creates a new value event
        /// </summary>
        /// <param name="value">Value of the event</param>
        public ValueEventArgs(T value)
        {
            // Stored as given; for reference types handlers share the same instance.
            Value = value;
        }

        /// <summary>
        /// Value of the event
        /// </summary>
        public T Value { get; }
    }
}
