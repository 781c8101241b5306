/*
 * Holds a device description carried as JSON. The byte-array constructor fills the properties from
 * the payload text with Newtonsoft's PopulateObject, matching the JsonProperty names; the
 * parameterless one starts from empty defaults for building a description in code. Location and
 * DeviceInfo are owned objects: the interface setters replace them with new instances built from
 * the given object's RawData, and OnDispose disposes them and empties both dictionaries.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Generic;


using TwinCAT.IoT.Definition;
using Newtonsoft.Json.Serialization;

namespace TwinCAT.IoT.Communication.PayLoad
{
    public class TcIoTDevice_Desc : JsonPayload, ITcIoTDevice_Desc
    {
        public TcIoTDevice_Desc():base()
        {
            Timestamp = DateTime.MinValue;
            Online = false;
            Name = string.Empty;
            Version = string.Empty;
            DeviceInfo = new DeviceInfo();
        }

        /// <summary>
        /// Unlike the parameterless constructor, no defaults are set first, so any property missing
        /// from the JSON keeps its type default; for example Name and DeviceInfo stay null when
        /// "name" and "deviceInfo" are absent.
        /// </summary>
        public TcIoTDevice_Desc(byte[] data):base(data)
        {
            if(!string.IsNullOrEmpty(JsonString))
            {
                JsonConvert.PopulateObject(JsonString, this);
                return;
            }

            // Reached only when JsonString is null or empty; a non-empty string that is not valid
            // JSON instead makes PopulateObject throw its own exception.
            throw new ArgumentException("Data is not a valid JSON string (TcIoTDevice_Desc).", nameof(data));
        }

        [JsonProperty(PropertyName = "timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty(PropertyName = "online")]
        public bool Online { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }

        [JsonProperty(PropertyName = "location")]
        public GeoData Location { get; set; }
        IGeoData ITcIoTDevice_Desc.Location
        {
            get => Location;
            set
            {
                // The old instance is disposed before it is replaced, because this object owns it
                // and OnDispose would otherwise only reach the new one.
                if (Location != null)
                {
                    Location.Dispose();
                }
                Location = new GeoData(value.RawData);
            }
        }

        [JsonProperty(PropertyName = "systemIdAlias")]
        public string SystemIDAlias { get; set; }

        [JsonProperty(PropertyName = "deviceInfo")]
        public DeviceInfo DeviceInfo { get; set; }
        IDeviceInfo ITcIoTDevice_Desc.DeviceInfo
        {
            get => this.DeviceInfo;
            set
            {
                if (this.DeviceInfo != null)
                {
                    this.DeviceInfo.Dispose();
                }
                this.DeviceInfo = new DeviceInfo(value.RawData);
            }
        }

        [JsonProperty(PropertyName = "metadata")]
        [JsonConverter(typeof(MetaDictionaryConverter))]
        public Dictionary<string, string> MetaData { get; set; }

        [JsonProperty(PropertyName = "deviceProps")]
        [JsonConverter(typeof(MetaDictionaryConverter))]
        public Dictionary<string,string> DeviceProps { get; set; }

        protected override void OnDispose()
        {
            Timestamp = DateTime.MinValue;
            Online = false;
            Name = null;
            Version = null;
            SystemIDAlias = null;
            if(Location != null)
            {
                Location.Dispose();
                Location = null;
            }
            if(DeviceInfo != null)
            {
                DeviceInfo.Dispose();
                DeviceInfo = null;
            }
            if(MetaData != null)
            {
                MetaData.Clear();
                MetaData = null;
            }
            if(DeviceProps != null)
            {
                DeviceProps.Clear();
                DeviceProps = null;
            }
        }
    }

}
