/*
 * JSON payload that lists record time ranges along with two record counts, filled from bytes by
 * the JsonPayload base.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TwinCAT.Analytics.StorageProvider.Info
{
    public class TcIoTAlySPReadStreamRecords_Info : JsonPayload
    {
        /// <summary>
        /// Starts with an empty list, so Records is non-null until disposal.
        /// </summary>
        public TcIoTAlySPReadStreamRecords_Info(bool encrypted = false) : base(encrypted)
        {
            RecordCountAll = 0;
            RecordCount = 0;
            Records = new List<RecordTimestamps>();
        }

        public TcIoTAlySPReadStreamRecords_Info(byte[] data, bool encrypted = false) : this(encrypted)
        {
            Init(data);
        }

        [JsonProperty(PropertyName = "recordCountAll")]
        public int RecordCountAll { get; set; }

        [JsonProperty(PropertyName = "recordCount")]
        public int RecordCount { get; set; }

        [JsonProperty(PropertyName = "records")]
        public List<RecordTimestamps> Records { get; set; }

        /// <summary>
        /// Disposes each record, then clears the list and sets Records to null. Any
        /// RecordTimestamps handed out earlier is reset to zeros and a null alias.
        /// </summary>
        protected override void OnDispose()
        {
            this.RecordCountAll = 0;
            this.RecordCount = 0;
            if (Records != null)
            {
                foreach (var record in Records)
                {
                    record.Dispose();
                }
                Records.Clear();
                Records = null;
            }
        }
    }
}
