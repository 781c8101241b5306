/*
 * Kinds of change reported for a recording; unknown is the default zero.
 */
namespace TwinCAT.Analytics.StorageProvider.Storage
{
    public enum RecordingChangeType
    {
        unknown,
        DBTimeStampChange,
        ProcessTimestampChange,
        StorageDeleted,
        RecordDeleted,
        NewRecord
    }
}
