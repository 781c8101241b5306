namespace TwinCAT.Analytics.StorageProvider.InternalComm.Helper
{
    public static partial class Enums
    {
    /// <summary>
    /// Type of record data update
    /// </summary>
    public enum RecordDataUpdateType
    {
        /// <summary>
        /// One or more data fields have been added or removed.
        /// </summary>
        Changed_addedOrRemoved,

        /// <summary>
        /// The status of a record string boolean has been updated.
        /// </summary>
        statusUpdate,

        /// <summary>
        /// The timestamp of a record data field has been updated.
        /// </summary>
        timestampUpdate,

        /// <summary>
        /// The update was triggered by an unspecified operation and may contain multiple field updates.
        /// </summary>
        unspecified,
    }
}
}
