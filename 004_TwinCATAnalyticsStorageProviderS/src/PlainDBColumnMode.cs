using System;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    /// <summary>
    /// Column layout of the plain store.
    /// </summary>
    public enum PlainDBColumnMode
    {
        Single,
        Group,
        /// <summary>
        /// No plain columns: a binary record (the default of the record lookups).
        /// </summary>
        None,
    }
}
