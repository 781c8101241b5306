/*
 * Carries a read-only snapshot of one storage provider instance as a JSON payload: timestamp,
 * online flag, name, version and a nested info object. The ReadOnly and ExpandableObjectConverter
 * attributes shape how a property grid shows it: values cannot be edited there, and Info unfolds
 * into its own fields. OnDispose resets the simple values and disposes Info.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    public class TcIoTAlySPInstance_Desc : JsonPayload
    {
        public TcIoTAlySPInstance_Desc(bool encrypted = false) : base(encrypted)
        {
            Timestamp = DateTime.MinValue;
            Online = false;
            Name = string.Empty;
            Version = string.Empty;
            Info = new TcIoTAlySP_Desc.AnalyticsStorageProviderInfo();
        }

        public TcIoTAlySPInstance_Desc(byte[] data, bool encrypted = false) : this(encrypted)
        {
            Init(data);
        }

        [ReadOnly(true), JsonProperty(PropertyName = "timestamp")]
        public DateTime Timestamp { get; set; }

        [ReadOnly(true), JsonProperty(PropertyName = "online")]
        public bool Online { get; set; }

        [ReadOnly(true), JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [ReadOnly(true), JsonProperty(PropertyName = "version")]
        public string Version { get; set; }

        [ReadOnly(true), TypeConverter(typeof(ExpandableObjectConverter)), JsonProperty(PropertyName = "info")]
        public TcIoTAlySP_Desc.AnalyticsStorageProviderInfo Info { get; set; }

        protected override void OnDispose()
        {
            Timestamp = DateTime.MinValue;
            Online = false;
            Name = null;
            Version = null;

            // Info can be null if it was assigned null or already released; when present, it is
            // disposed before the reference is dropped.
            if (Info != null)
            {
                Info.Dispose();
                Info = null;
            }
        }
    }
}
