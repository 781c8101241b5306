/*
 * Descriptor listing the history of a system guid: the guid string and a list of entries. Each
 * entry holds an id, guid, alias, address, latitude, longitude, timestamp and a map of device
 * properties. The byte constructor creates the empty list before Init, and OnDispose sets both
 * properties to null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    public class TcIoTAlySPSystemGuidHistory_Desc: JsonPayload
    {

        public TcIoTAlySPSystemGuidHistory_Desc() : this(false)
        {
        }

        public TcIoTAlySPSystemGuidHistory_Desc(bool encrypted = false) : base(encrypted)
        {
            SystemGuid = String.Empty;
            Entries = new List<SystemGuidHistoryEntry>();
        }

        public TcIoTAlySPSystemGuidHistory_Desc(byte[] data, bool encrypted = false) : this(encrypted)
        {
            Init(data);
        }


        [JsonProperty(PropertyName = "systemGuid")]
        public String SystemGuid { get; set; }

        [JsonProperty(PropertyName = "entries")]
        public List<SystemGuidHistoryEntry> Entries { get; set; }

        protected override void OnDispose()
        {
            SystemGuid = null;
            Entries = null;
        }
    }

    /// <summary>
    /// Plain data holder with no constructor or disposal. Its strings and DeviceProperties stay
    /// null unless they are set, and its numbers start at 0.
    /// </summary>
    public class SystemGuidHistoryEntry
    {
        [JsonProperty(PropertyName = "id")]
        public long ID { get; set; }

        [JsonProperty(PropertyName = "systemGuid")]
        public String SystemGuid { get; set; }

        [JsonProperty(PropertyName = "systemAlias")]
        public String SystemAlias { get; set; }

        [JsonProperty(PropertyName = "address")]
        public String Address { get; set; }

        [JsonProperty(PropertyName = "latitude")]
        public double Latitude { get; set; }
        [JsonProperty(PropertyName = "longitude")]
        public double Longitude { get; set; }

        [JsonProperty(PropertyName = "timestamp")]
        public long Timestamp { get; set; }

        /// <summary>
        /// DeviceProperties has no initializer, so an entry whose JSON lacks deviceProperties
        /// leaves it null.
        /// </summary>
        [JsonProperty(PropertyName = "deviceProperties")]
        public Dictionary<string,string> DeviceProperties { get; set; }
    }
}
