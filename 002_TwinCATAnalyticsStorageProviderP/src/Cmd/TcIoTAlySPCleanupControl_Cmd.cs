/*
 * Cleanup control command payload: an action, the storage and record guids it targets, a cleanup
 * key, a mode with a numeric parameter, a check interval, records to keep, and the scope, target
 * id, reference time, lifetime and alias. Enum properties are written by name through
 * StringEnumConverter. The byte constructor chains to the default one, so every default set there
 * is in place before Init runs. ModeParameter, CheckInterval, AutoStart and Lifetime are not set
 * in the constructor and start at 0 or false.
 */
using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd
{
    public class TcIoTAlySPCleanupControl_Cmd: JsonPayload
    {
        public TcIoTAlySPCleanupControl_Cmd(): this(false)
        {
        }

        public TcIoTAlySPCleanupControl_Cmd(bool encrypted = false): base(encrypted)
        {
            Action = CleanupControlAction.Unknown;
            Storage = Guid.Empty;
            RecordDataGuid = Guid.Empty;
            CleanupKey = Guid.Empty;
            Mode = CleanupMode.None;
            // Defaults differ from Unknown here: recording scope, system time as the
            // reference, and -1 as the target id.
            Scope = CleanupScope.Recording;
            TargetID = -1;
            ReferenceTime = CleanupReferenceTime.SystemTime;
            // RetainRecords starts as an empty list, not null. OnDispose later sets it to null, so
            // code that reads it after disposal must check for null.
            RetainRecords = new List<long>();
            Alias = String.Empty;
        }

        public TcIoTAlySPCleanupControl_Cmd(byte[] data, bool encrypted = false): this(encrypted)
        {
            Init(data);
        }

        [JsonProperty(PropertyName = "action")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CleanupControlAction Action { get; set; }

        [JsonProperty(PropertyName = "storage", NullValueHandling = NullValueHandling.Ignore)]
        public Guid Storage { get; set; }

        [JsonProperty(PropertyName = "recordDataGuid", NullValueHandling = NullValueHandling.Ignore)]
        public Guid RecordDataGuid { get; set; }

        [JsonProperty(PropertyName = "cleanupKey")]
        public Guid CleanupKey { get; set; }

        [JsonProperty(PropertyName = "mode")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CleanupMode Mode { get; set; }

        [JsonProperty(PropertyName = "modeParameter")]
        public long ModeParameter { get; set; }

        [JsonProperty(PropertyName = "checkInterval")]
        public int CheckInterval { get; set; }

        /// <summary>
        /// A null RetainRecords is omitted on write, and a JSON null is skipped on read, which
        /// keeps the list that is already there.
        /// </summary>
        [JsonProperty(PropertyName = "retainRecords", NullValueHandling = NullValueHandling.Ignore)]
        public List<long> RetainRecords { get; set; }

        [JsonProperty(PropertyName = "autoStart")]
        public bool AutoStart { get; set; }

        [JsonProperty(PropertyName = "scope")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CleanupScope Scope { get; set; }

        [JsonProperty(PropertyName = "targetId")]
        public long TargetID { get; set; }

        [JsonProperty(PropertyName = "referenceTime")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CleanupReferenceTime ReferenceTime { get; set; }

        [JsonProperty(PropertyName = "lifetime", NullValueHandling = NullValueHandling.Ignore)]
        public Int64 Lifetime { get; set; }

        [JsonProperty(PropertyName = "alias", NullValueHandling = NullValueHandling.Ignore)]
        public string Alias { get; set; }

        /// <summary>
        /// OnDispose only drops RetainRecords; the guid, enum and scalar properties keep their
        /// values.
        /// </summary>
        protected override void OnDispose()
        {
            RetainRecords = null;
        }
    }
}
