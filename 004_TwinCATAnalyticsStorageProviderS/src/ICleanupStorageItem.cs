/*
 * Operations that remove data from one stored item: by age, by size or by count of oldest samples.
 * Each reports success and the resulting new start time.
 */
namespace TwinCAT.Analytics.StorageProvider.Storage
{
    public interface ICleanupStorageItem
    {
        bool DeleteDataTimeBased(long olderThan, out System.DateTime newStartDateTime);
        bool DeleteDataDataBased(long size, out System.DateTime newStartDateTime);
        long GetSampleCount();
        bool DeleteOldestSamples(long count, out System.DateTime newStartDateTime);
    }
}
