/*
 * Tracks one record of a historical recording: its name, cycle time, and start and end file-time
 * ticks, where the tick pair also encodes a state. Start 0 with end -1 marks a record with no
 * valid range. InitializeForRecording moves that pair to 0/0, UpdateTimestamps fills in real
 * ticks, FinalizeWithoutData returns 0/0 to 0/-1, and MarkEmptied forces 0/-1 at any time. Keys
 * extend the owning recording's key with the record ID.
 */
using System;
using System.Linq;

namespace TwinCAT.Analytics.StorageProvider.Info
{
    public class RecordInfo
    {
        /// <summary>
        /// Uses record ID -1, so Key returns only the recording's key.
        /// </summary>
        public RecordInfo(HistoricalRecordingInfo info)
                    : this(-1, "", false, 0, info)
        {
        }
        public LocationInfo LocationInfo;
        public static readonly long TimestampInit = 0;
        public static readonly long TimestampError = -1;
        protected long _StartTimestampTicks = TimestampInit;
        protected long _EndTimestampTicks = TimestampError;

        public RecordInfo(long id, string name, bool hasSubRecords, uint cycleTime, HistoricalRecordingInfo historicalRecordingInfo, LocationInfo locInfo = null)
        {
            RecordID = id;
            HasSubRecords = hasSubRecords;
            HistoricalRecordingInfo = historicalRecordingInfo;
            RecordName = name;
            CycleTime = cycleTime;
            this.LocationInfo = locInfo;
        }

        public HistoricalRecordingInfo HistoricalRecordingInfo { get; set; }

        public string RecordName { get; set; }
        public long StartTimestampTicks { get { return _StartTimestampTicks; } }
        public long EndTimestampTicks { get { return _EndTimestampTicks; } }
        public uint CycleTime { get; set; }
        public bool HasSubRecords { get; set; }
        public long RecordID { get; set; }
        /// <summary>
        /// Example: from 0/-1, UpdateTimestamps(100, 200) gives 100/200. A later call with (150,
        /// 300) keeps start 100 and moves end to 300, while resetStart true gives 150/300. A start
        /// of 0 never overwrites, and an end of 0 is ignored but an end of -1 is taken. If both
        /// ticks are positive and start is after end, as with 500/400, the pair falls back to 0/-1.
        /// </summary>
        public virtual void UpdateTimestamps(long start, long end, bool resetStart = false)
        {
            //set startTimeStamp when...
            //...TimestampInit is set as starttimestamp or a reset is requested, and
            //...the new provided starttimestamp is not init and differs from the old one
            if ((_StartTimestampTicks == TimestampInit) || resetStart)
            {
                if (start != TimestampInit && _StartTimestampTicks != start)
                {
                    _StartTimestampTicks = start;
                }
            }
            //set endTimeStamp when...
            //...the new provided endtimestamp is not init and differs from the old one
            if (end != TimestampInit && end != _EndTimestampTicks)
            {
                _EndTimestampTicks = end;
            }
            //if starttimestamp is greater than endtimestamp set timestamps init and error
            if (_StartTimestampTicks > 0 && _EndTimestampTicks > 0 && _StartTimestampTicks > _EndTimestampTicks)
            {
                _StartTimestampTicks = TimestampInit;
                _EndTimestampTicks = TimestampError;
            }
        }

        public void InitializeForRecording()
        {
            // Acts only on the 0/-1 pair, so a record that already has ticks keeps them.
            if (_StartTimestampTicks == TimestampInit && _EndTimestampTicks == TimestampError)
            {
                _EndTimestampTicks = TimestampInit;
            }
        }

        public void FinalizeWithoutData()
        {
            // Acts only on the exact 0/0 pair and keeps any other state.
            if (_StartTimestampTicks == TimestampInit && _EndTimestampTicks == TimestampInit)
            {
                _EndTimestampTicks = TimestampError;
            }
        }

        public void MarkEmptied()
        {
            _StartTimestampTicks = TimestampInit;
            _EndTimestampTicks = TimestampError;
        }

        /// <summary>
        /// Copies the name, ticks, cycle time and sub-record flag, but not RecordID,
        /// HistoricalRecordingInfo or LocationInfo, so this record's key stays the same.
        /// </summary>
        public void Update(RecordInfo record)
        {
            RecordName = record.RecordName;
            _StartTimestampTicks = record.StartTimestampTicks;
            _EndTimestampTicks = record.EndTimestampTicks;
            CycleTime = record.CycleTime;
            HasSubRecords = record.HasSubRecords;
        }

        /// <summary>
        /// Needs HistoricalRecordingInfo to be set. Example: recording key
        /// "plc1#&lt;layout&gt;#temp#5" with RecordID 3 gives "plc1#&lt;layout&gt;#temp#5#3". A
        /// negative RecordID, or onlyRecordingKey set to true, returns the recording key alone.
        /// </summary>
        public string Key(bool onlyRecordingKey = false)
        {
            if (RecordID < 0 || onlyRecordingKey)
            {
                return this.HistoricalRecordingInfo.Key();
            }
            return $"{ this.HistoricalRecordingInfo.Key() }#{RecordID}";
        }

        /// <summary>
        /// The constructor cannot take ticks, so Update copies them afterwards. The copy shares the
        /// same HistoricalRecordingInfo and LocationInfo objects.
        /// </summary>
        public RecordInfo Copy()
        {
            RecordInfo copyInfo = new RecordInfo(RecordID, RecordName, HasSubRecords, CycleTime, HistoricalRecordingInfo, LocationInfo);
            copyInfo.Update(this);
            return copyInfo;
        }

        /// <summary>
        /// Ticks are read as file time and shown in local time. Any side that is not above zero is
        /// shown as file time 0 instead, so a record in the 0/-1 state prints the same date on both
        /// sides.
        /// </summary>
        public override string ToString()
        {
            if (StartTimestampTicks > 0 && EndTimestampTicks > 0)
            {
                return string.Format("{0} ({1} - {2})", RecordName, DateTime.FromFileTime(StartTimestampTicks).ToString("dd.MM.yyyy HH:mm:ss.fff"), DateTime.FromFileTime(EndTimestampTicks).ToString("dd.MM.yyyy HH:mm:ss.fff"));
            }
            else if (StartTimestampTicks > 0)
            {
                return string.Format("{0} ({1} - {2})", RecordName, DateTime.FromFileTime(StartTimestampTicks).ToString("dd.MM.yyyy HH:mm:ss.fff"), DateTime.FromFileTime(0).ToString("dd.MM.yyyy HH:mm:ss.fff"));
            }
            else if (EndTimestampTicks > 0)
            {
                return string.Format("{0} ({1} - {2})", RecordName, DateTime.FromFileTime(0).ToString("dd.MM.yyyy HH:mm:ss.fff"), DateTime.FromFileTime(EndTimestampTicks).ToString("dd.MM.yyyy HH:mm:ss.fff"));
            }
            else
            {
                return string.Format("{0} ({1} - {2})", RecordName, DateTime.FromFileTime(0).ToString("dd.MM.yyyy HH:mm:ss.fff"), DateTime.FromFileTime(0).ToString("dd.MM.yyyy HH:mm:ss.fff"));
            }
        }

        /// <summary>
        /// Passes RecordID as both the record ID and the storage record ID.
        /// </summary>
        public RecordTimestamps ToRecordTimestamps()
        {
            return new RecordTimestamps(RecordName, RecordID, RecordID, StartTimestampTicks, EndTimestampTicks);
        }
    }
}
