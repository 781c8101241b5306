/*
 * Change states of a record; StorageUpdates drops UnChanged, the default zero.
 */
namespace TwinCAT.Analytics.StorageProvider.Storage
{
    public enum RecordStatus
    {
        UnChanged,
        Changed,
        New,
        Deleted,
        TimesRescan,
        MetaDataUpdate,
    }
}
