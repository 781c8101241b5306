/*
 * Plain data holders describing a stored record (ID, alias, cycle time, UTC offset, location and
 * data path), plus the nested storage description carrying topic, system identity, stream type,
 * layout and record ID.
 */
namespace TwinCAT.Analytics.StorageProvider.Storage
{
    using TwinCAT.Analytics.StorageProvider.Info;

    public struct AlyDBRecordInfo
    {
        public long ID;
        public string Alias;
        public long CycleTime;
        public double UtcOffset;
        public AlyDBStorageInfo Storage;
        public LocationInfo Location;
        public string DataPath;
    }

    public struct AlyDBStorageInfo
    {
        public long ID;
        public long DataSize;
        public string Topic;
        public string SystemID;
        public HistoricalRecordingInfo.RecordingStreamType StreamType;
        public string Layout;
        public string Alias;
        public string SystemIDAlias;
        public string SystemSource;
        public long RecordAutoID;
        public string LoggerStreamType;
    }
}
