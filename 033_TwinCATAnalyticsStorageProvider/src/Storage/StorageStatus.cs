/*
 * Defines the states a storage can have: unknown, unchanged, changed or deleted.
 */
using Logging;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.IoT.Communication;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    public enum StorageStatus
    {
        Unknown,

        UnChanged,

        Changed,

        Deleted
    }
}
