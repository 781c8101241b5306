/*
 * Carries a record's ID, storage-side ID, alias and start and end file-time ticks as JSON. It also
 * adds list helpers that sort records by ID and find the first record overlapping a time window,
 * clipped to that window.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TwinCAT.Analytics.StorageProvider.Info
{
    public class RecordTimestamps : System.IDisposable
    {
        public RecordTimestamps(string alias, long id, long storage_RecordID, long start, long end)
        {
            RecordAlias = alias;
            RecordID = id;
            Storage_RecordID = storage_RecordID;
            StartTimestamp = start;
            EndTimestamp = end;
        }

        #region Properties

        [JsonProperty(PropertyName = "id")]
        public long RecordID;

        [JsonProperty(PropertyName = "recordID_Storage")]
        public long Storage_RecordID;

        [JsonProperty(PropertyName = "alias")]
        public string RecordAlias;

        [JsonProperty(PropertyName = "startTimestamp")]
        public long StartTimestamp;

        [JsonProperty(PropertyName = "endTimestamp")]
        public long EndTimestamp;

        #endregion Properties

        #region IDisposable Support

        public void Dispose()
        {
            this.RecordID = 0;
            this.Storage_RecordID = 0;
            this.RecordAlias = null;
            this.StartTimestamp = 0;
            this.EndTimestamp = 0;
        }

        #endregion IDisposable Support

        /// <summary>
        /// A side whose tick is not above zero stays blank. If formatting throws, as FromFileTime
        /// does for out-of-range ticks, the time part is dropped and only the ID and alias are
        /// returned.
        /// </summary>
        public override string ToString()
        {
            string time = "";
            try
            {
                string startTimestamp = "";
                string endTimestamp = "";
                if (StartTimestamp > 0)
                {
                    startTimestamp = DateTime.FromFileTime(StartTimestamp).ToString("dd.MM.yyyy HH:mm:ss.fff");
                }
                if (EndTimestamp > 0)
                {
                    endTimestamp = DateTime.FromFileTime(EndTimestamp).ToString("dd.MM.yyyy HH:mm:ss.fff");
                }
                time = $"({startTimestamp} - {endTimestamp})";
            }
            catch { }
            return $"[{RecordID}] \"{RecordAlias}\" {time}";
        }

        /// <summary>
        /// Copies field by field, and strings are immutable, so the copy is independent of the
        /// original.
        /// </summary>
        public RecordTimestamps Copy()
        {
            return new RecordTimestamps(RecordAlias, RecordID, Storage_RecordID, StartTimestamp, EndTimestamp);
        }

        /// <summary>
        /// Takes the name and ticks from a RecordInfo and keeps both IDs unchanged.
        /// </summary>
        public void Update(RecordInfo record)
        {
            RecordAlias = record.RecordName;
            StartTimestamp = record.StartTimestampTicks;
            EndTimestamp = record.EndTimestampTicks;
        }
    }
    public static class RecordTimestampsExtension
    {
        /// <summary>
        /// Sorts in place by RecordID in ascending order, with null entries placed before all
        /// others.
        /// </summary>
        public static void SortById(this List<RecordTimestamps> Records)
        {
            Records.Sort((RecordTimestamps rec1, RecordTimestamps rec2) =>
            {
                if (rec1 != null && rec2 != null)
                {
                    return rec1.RecordID.CompareTo(rec2.RecordID);
                }
                else if (rec1 == null && rec2 != null)
                {
                    return -1;
                }
                else if (rec2 == null && rec1 != null)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            });
        }

        /// <summary>
        /// If either bound is default(DateTime), returns the first entry, or null for an empty
        /// list. Otherwise converts both bounds with ToFileTimeUtc and returns the first record in
        /// list order whose range touches the window, as a new object clipped to it. Example:
        /// record 100..200 with window 150..300 gives 150..200. With no overlap the result is null.
        /// </summary>
        public static RecordTimestamps FindFirstRecord(this List<RecordTimestamps> Records, DateTime StartTime, DateTime EndTime)
        {
            if (StartTime == default(DateTime) || EndTime == default(DateTime))
            {
                return Records.FirstOrDefault();
            }

            long start = StartTime.ToFileTimeUtc();
            long end = EndTime.ToFileTimeUtc();
            foreach (RecordTimestamps record in Records)
            {
                // Both ends are inclusive, so a record that ends exactly at the window start still
                // matches.
                if (end >= record.StartTimestamp && start <= record.EndTimestamp)
                {
                    return new RecordTimestamps(record.RecordAlias, record.RecordID, record.Storage_RecordID, Math.Max(record.StartTimestamp, start), Math.Min(record.EndTimestamp, end));
                }
            }

            return null;
        }
    }
}
