namespace TwinCAT.TypeSystem
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Provides data for the <see cref="TwinCAT.TypeSystem.ITypeSystemNotification.DataTypesUpdated"/> event.
    /// </summary>
    public class DataTypeEventArgs : EventArgs
    {
        /// <summary>
        /// Stored as given and not copied. A lazy sequence runs again each time DataTypes is
        /// enumerated.
        /// </summary>
        private IEnumerable<IDataType> _dataTypes;

        /// <summary>
        /// Gets the DataTypes that have been affected by the Notification.
        /// </summary>
        public IEnumerable<IDataType> DataTypes => _dataTypes;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataTypeEventArgs"/> class.
        /// </summary>
        /// <param name="types">The data types.</param>
        public DataTypeEventArgs(IEnumerable<IDataType> types)
        {
            _dataTypes = types;
        }
    }
}
