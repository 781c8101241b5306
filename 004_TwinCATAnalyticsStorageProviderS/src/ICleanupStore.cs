using TwinCAT.Analytics.StorageProvider.ASP_Enum;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    /// <summary>
    /// What cleanup a store supports and how precisely it can delete.
    /// </summary>
    public interface ICleanupStore
    {
        CleanupModeSupport SupportedModes { get; }

        /// <summary>
        /// exact: on every sample
        /// blob: only on entire blob eg 5 seconds latest blob
        /// </summary>
        CleanupDeleteGranularity DeleteGranularity { get; }

        /// <summary>
        /// if delete mode in data based or time based, the store can only delete max to the blob starttime
        /// </summary>
        int MaxBlobDurationSeconds { get; }
    }
}
