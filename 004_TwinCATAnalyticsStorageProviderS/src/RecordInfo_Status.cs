/*
 * Extends RecordInfo with a settable RecordStatus. Each _StatusUpdate method calls the matching
 * base operation and then sets Status to Changed. This matters because
 * StorageUpdates.AddStorageUpdate keeps only entries whose status is not UnChanged. Copy
 * duplicates the base data and keeps the current status.
 */
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    public class RecordInfo_Status : RecordInfo
    {
        public RecordInfo_Status(RecordInfo info, RecordStatus status) : base(
            info.RecordID,
            info.RecordName,
            info.HasSubRecords,
            info.CycleTime,
            info.HistoricalRecordingInfo,
            info.LocationInfo)
        {
            // The timestamps are not passed to the base constructor, so they are copied into the
            // base fields here.
            _StartTimestampTicks = info.StartTimestampTicks;
            _EndTimestampTicks = info.EndTimestampTicks;

            Status = status;
        }


        public RecordInfo_Status(long id, string name, bool hasSubRecords, uint cycleTime,
            HistoricalRecordingInfo historicalRecordingInfo, RecordStatus status, LocationInfo locInfo = null) : base(id,
            name, hasSubRecords, cycleTime, historicalRecordingInfo, locInfo)
        {
            Status = status;
        }

        public RecordStatus Status { get; set; }

        /// <summary>
        /// Sets Changed even if the timestamps passed in equal the current ones.
        /// </summary>
        public void UpdateTimestamps_StatusUpdate(long start, long end, bool resetStart = false)
        {
            UpdateTimestamps(start, end, resetStart);
            Status = RecordStatus.Changed;
        }

        public void MarkEmptied_StatusUpdate()
        {
            MarkEmptied();
            Status = RecordStatus.Changed;
        }

        public void InitializeForRecording_StatusUpdate()
        {
            InitializeForRecording();
            Status = RecordStatus.Changed;
        }

        public void FinalizeWithoutData_StatusUpdate()
        {
            FinalizeWithoutData();
            Status = RecordStatus.Changed;
        }

        public RecordInfo_Status Copy()
        {
            // base.Copy() gives a plain RecordInfo. The first constructor wraps it and copies its
            // timestamps along.
            return new RecordInfo_Status(base.Copy(), Status);
        }
    }
}
