namespace TwinCAT.TypeSystem
{
    using System;

    /// <summary>
    /// Provides data for events that refer to a data type by its name.
    /// </summary>
    public class DataTypeNameEventArgs : EventArgs
    {
        private readonly string _typeName;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="typeName">The type name.</param>
        public DataTypeNameEventArgs(string typeName)
        {
            // Stored without validation, so a null or empty name reaches handlers unchanged.
            _typeName = typeName;
        }

        /// <summary>
        /// Gets the name of the data type that has been affected by the Notification.
        /// </summary>
        public string TypeName => _typeName;
    }
}
