/*
 * Read-only entry holding an ID, the owning record ID, an event text, and start and end times, all
 * fixed at construction.
 */
namespace TwinCAT.Analytics.StorageProvider.Info
{
    public class SubRecordInfo
    {
        public SubRecordInfo(long iD, long recID,string eventText, long start, long end)
        {
            ID = iD;
            RecordID = recID;
            EventText = eventText;
            StartTime = start;
            EndTime = end;
        }
        
        public long ID { get; }
        public long RecordID { get; }

        public string EventText { get; }
        public long StartTime { get; }
        public long EndTime { get; }
    }
}
