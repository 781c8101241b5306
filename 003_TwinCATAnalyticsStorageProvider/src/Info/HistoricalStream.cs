/*
 * Holds the JSON-mapped settings and state of one historical stream, with each field bound to a
 * fixed JSON property name. A companion comparer treats two streams as the same when their global
 * GUIDs match. Dispose resets the values to empty defaults and does not release resources.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;

namespace TwinCAT.Analytics.StorageProvider.Info
{
    public class HistoricalStream : IDisposable
    {
        /// <summary>
        /// Copies every argument into its field unchanged, with no range or null checks, so a null
        /// topic stays null.
        /// </summary>
        public HistoricalStream(Guid globalHistoricalStreamGuid, string historicalStreamTopic, HistStreamState status, long recordingID, long recordID, Guid storageGuid, int streamPercentage, int maxStreamSampleCount, int maxStreamDataLengthKB, int sendDuration)
        {
            this.GlobalHistoricalStreamGuid = globalHistoricalStreamGuid;
            this.HistoricalStreamTopic = historicalStreamTopic;
            this.Status = status;
            this.RecordingID = recordingID;
            this.RecordID = recordID;
            this.StorageGuid = storageGuid;
            this.StreamPercentage = streamPercentage;
            this.MaxStreamSampleCount = maxStreamSampleCount;
            this.MaxStreamDataLengthKB = maxStreamDataLengthKB;
            this.SendDuration = sendDuration;
        }

        [JsonProperty(PropertyName = "globalHistoricalStreamGuid")]
        public Guid GlobalHistoricalStreamGuid;

        [JsonProperty(PropertyName = "historicalStreamTopic")]
        public string HistoricalStreamTopic;

        [JsonProperty(PropertyName = "status")]
        public HistStreamState Status;

        [JsonProperty(PropertyName = "recordingID")]
        public long RecordingID;

        [JsonProperty(PropertyName = "recordID")]
        public long RecordID;

        [JsonProperty(PropertyName = "storageGuid")]
        public Guid StorageGuid;

        /// <summary>
        /// Serialization writes these four names exactly as given, with an upper-case first letter,
        /// unlike the camel-case names above.
        /// </summary>
        [JsonProperty(PropertyName = "StreamPercentage")]
        public int StreamPercentage;

        [JsonProperty(PropertyName = "MaxStreamSampleCount")]
        public int MaxStreamSampleCount;

        [JsonProperty(PropertyName = "MaxStreamDataLengthKB")]
        public int MaxStreamDataLengthKB;

        [JsonProperty(PropertyName = "SendDuration")]
        public int SendDuration;

        #region IDisposable Support

        /// <summary>
        /// Resets each field except Status to zero, an empty string or Guid.Empty, and the object
        /// stays usable afterwards.
        /// </summary>
        public void Dispose()
        {
            this.GlobalHistoricalStreamGuid = Guid.Empty;
            this.HistoricalStreamTopic = String.Empty;
            this.RecordingID = 0;
            this.RecordID = 0;
            this.StorageGuid = Guid.Empty;
            this.StreamPercentage = 0;
            this.MaxStreamSampleCount = 0;
            this.MaxStreamDataLengthKB = 0;
            this.SendDuration = 0;
        }

        #endregion IDisposable Support
    }

    /// <summary>
    /// Equality and hash code use only GlobalHistoricalStreamGuid. In a HashSet or a Distinct call,
    /// two streams with the same GUID but a different topic or status therefore count as one.
    /// </summary>
    public class HistoricalStreamGuidComparer : IEqualityComparer<HistoricalStream>
    {
        public bool Equals(HistoricalStream x, HistoricalStream y)
        {
            return (x.GlobalHistoricalStreamGuid == y.GlobalHistoricalStreamGuid);
        }

        public int GetHashCode(HistoricalStream obj)
        {
            return obj.GlobalHistoricalStreamGuid.GetHashCode();
        }
    }
}
