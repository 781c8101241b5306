/*
 * Two JSON-serializable records the storage side keeps about running work: a historical stream
 * (Guid, topic, status) and an ongoing recording (command, start timestamp, Guid). The
 * JsonProperty attributes fix the camel-case wire names independently of the C# field names. Each
 * type overrides Equals and GetHashCode over the same two fields, so instances compare by those
 * fields in collections. Each Dispose resets fields instead of releasing outside resources, and
 * the recording also disposes its command.
 */
using Newtonsoft.Json;
using System;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper
{
    public class TcIoTAlySPHistoricalStream : IDisposable
    {
        /// <summary>
        /// Historical Stream Guid
        /// </summary>
        [JsonProperty(PropertyName = "globalHistoricalStreamGuid")]
        public Guid GlobalHistoricalStreamGuid;

        /// <summary>
        /// Historical Stream Topic
        /// </summary>
        [JsonProperty(PropertyName = "historicalStreamTopic")]
        public String HistoricalStreamTopic;

        /// <summary>
        /// Historical Stream State
        /// </summary>
        [JsonProperty(PropertyName = "status")]
        public String Status;

        public TcIoTAlySPHistoricalStream(Guid globalHistoricalStreamGuid, String historicalStreamTopic, String status)
        {
            GlobalHistoricalStreamGuid = globalHistoricalStreamGuid;
            HistoricalStreamTopic = historicalStreamTopic;
            Status = status;
        }

        /// <summary>
        /// The fields are reset to empty values but the object is still usable, and Status stays
        /// non-null, so Equals and GetHashCode keep working afterwards.
        /// </summary>
        public void Dispose()
        {
            GlobalHistoricalStreamGuid = Guid.Empty;
            HistoricalStreamTopic = String.Empty;
            Status = String.Empty;
        }

        /// <summary>
        /// Only the Guid and Status are compared, so entries that differ only in
        /// HistoricalStreamTopic are equal. Status must be non-null on this instance because Equals
        /// is called on it.
        /// </summary>
        public override bool Equals(object? obj)
        {
            if (!(obj is TcIoTAlySPHistoricalStream))
            {
                return false;
            }

            TcIoTAlySPHistoricalStream other = (TcIoTAlySPHistoricalStream)obj;

            bool guidEquals = this.GlobalHistoricalStreamGuid.Equals(other.GlobalHistoricalStreamGuid);
            bool statusEquals = this.Status.Equals(other.Status);

            return guidEquals && statusEquals;
        }

        public override int GetHashCode()
        {
            // Sum of the hash codes of the two fields Equals compares, so equal streams hash
            // alike; int addition wraps on overflow in the default unchecked context.
            return this.GlobalHistoricalStreamGuid.GetHashCode() + this.Status.GetHashCode();
        }
    }

    public class TcIoTAlySPOnGoingRecord : IDisposable
    {
        /// <summary>
        /// Record Data
        /// </summary>
        [JsonProperty(PropertyName = "record")]
        public TcIoTAlySPRecordData_Cmd Cmd;

        /// <summary>
        /// Starting Timestamp
        /// </summary>
        [JsonProperty(PropertyName = "startTimestamp")]
        public long StartTimestamp;

        /// <summary>
        /// RecordData guid
        /// </summary>
        [JsonProperty(PropertyName = "recordDataGuid")]
        public Guid RecordDataGuid;

        public TcIoTAlySPOnGoingRecord(long start, TcIoTAlySPRecordData_Cmd cmd, Guid recrodDataGuid)
        {
            StartTimestamp = start;
            Cmd = cmd;
            RecordDataGuid = recrodDataGuid;
        }

        /// <summary>
        /// Cmd must be non-null when this runs, because it is disposed directly; the record owns
        /// the command it was built with.
        /// </summary>
        public void Dispose()
        {
            StartTimestamp = 0;
            Cmd.Dispose();
            RecordDataGuid = Guid.Empty;
        }

        /// <summary>
        /// Cmd is ignored, so records match only on RecordDataGuid and StartTimestamp. For example,
        /// the same Guid with starts of 1000 and 2000 gives false.
        /// </summary>
        public override bool Equals(object? obj)
        {
            if (!(obj is TcIoTAlySPOnGoingRecord))
            {
                return false;
            }

            TcIoTAlySPOnGoingRecord other = (TcIoTAlySPOnGoingRecord)obj;

            bool recordIDEquals = this.RecordDataGuid.Equals(other.RecordDataGuid);
            bool startTimestampEquials = this.StartTimestamp.Equals(other.StartTimestamp);


            return recordIDEquals && startTimestampEquials;
        }

        public override int GetHashCode()
        {
            // Built from the same two fields as Equals, so equal records always produce the same
            // hash.
            return RecordDataGuid.GetHashCode() + StartTimestamp.GetHashCode();
        }
    }
}
