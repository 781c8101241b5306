/*
 * Event payload naming the affected recording and the kind of change. The constructor sets both
 * values once; afterwards they are only read.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    public class RecordingChangesEventArgs : EventArgs
    {
        public RecordingChangesEventArgs(HistoricalRecordingInfo info, RecordingChangeType changeType)
        {
            ChangeType = changeType;
            HistoricalRecordingInfo = info;
        }

        public RecordingChangeType ChangeType { get; }

        public HistoricalRecordingInfo HistoricalRecordingInfo { get; }
    }
}
