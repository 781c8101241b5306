/*
 * Holds the statistics of one storage as a JSON payload: its guid, state, stored stream count,
 * storage details, recordings, historical streams and cleanup data. The JsonProperty names and
 * orders set the JSON layout. Every constructor fills all properties with non-null defaults; the
 * byte-array constructor then passes the data to Init. Refresh merges new JSON into the same
 * instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System;

namespace TwinCAT.Analytics.StorageProvider.Info.Statistics
{
    public class SlaveStatisticInfo : JsonPayload
    {
        /// <summary>
        /// GUID stays Guid.Empty here, and the nested objects and lists are created so that
        /// population can fill them in place.
        /// </summary>
        public SlaveStatisticInfo(bool encrypted = false) : base(encrypted)
        {
            GUID = Guid.Empty;
            Status = "";
            StoredStreamsCnt = 0;
            StorageStatistics = new StorageStatisticInfo();
            StorageStatistics.Info = new Dictionary<string, string>();
            StorageStatistics.Type = "";
            Recordings = new List<RecordingStatisticInfo>();
            HistoricalStreams = new List<HistoricalStreamStatisticInfo>();
            Cleanup = new CleanupStatisticInfo();
        }

        public SlaveStatisticInfo(Guid storageGuid, bool encrypted = false) : base(encrypted)
        {
            GUID = storageGuid;
            Status = "";
            StoredStreamsCnt = 0;
            StorageStatistics = new StorageStatisticInfo();
            StorageStatistics.Info = new Dictionary<string, string>();
            StorageStatistics.Type = "";
            Recordings = new List<RecordingStatisticInfo>();
            HistoricalStreams = new List<HistoricalStreamStatisticInfo>();
            Cleanup = new CleanupStatisticInfo();
        }

        /// <summary>
        /// Chaining to the first constructor makes sure all defaults exist before Init(data) runs.
        /// </summary>
        public SlaveStatisticInfo(byte[] data, bool encrypted = false) : this(encrypted)
        {
            Init(data);
        }

        [JsonProperty(Order = 0, PropertyName = "guid")]
        public Guid GUID { get; set; }

        [JsonProperty(Order = 1, PropertyName = "state")]
        public string Status { get; set; }

        [JsonProperty(Order = 2, PropertyName = "stored_streams")]
        public int StoredStreamsCnt { get; set; }

        [JsonProperty(Order = 3, PropertyName = "storage")]
        public StorageStatisticInfo StorageStatistics { get; set; }

        [JsonProperty(Order = 4, PropertyName = "recordings")]
        public List<RecordingStatisticInfo> Recordings { get; set; }

        [JsonProperty(Order = 5, PropertyName = "streams")]
        public List<HistoricalStreamStatisticInfo> HistoricalStreams { get; set; }

        [JsonProperty(Order = 8, PropertyName = "cleanup")]
        public CleanupStatisticInfo Cleanup { get; set; }

        public void Refresh(byte[] data)
        {
            // Any exception here is swallowed. The lists may then stay empty, and the other
            // properties keep their previous values.
            try
            { 
            // PopulateObject adds to the existing lists by default instead of replacing them.
            // Without clearing, a refresh would append duplicate entries. Scalar properties are
            // overwritten only if they appear in the JSON.
            Recordings.Clear();
            HistoricalStreams.Clear();
            if (CreateJsonString(data))
            {
                // This runs only when CreateJsonString reports success, and it merges JsonString
                // into this instance.
                JsonConvert.PopulateObject(JsonString, this);
            }                
            }
            catch
            { }
      }

    }
}
