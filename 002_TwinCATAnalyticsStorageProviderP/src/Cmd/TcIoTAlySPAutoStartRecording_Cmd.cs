/*
 * Command payload that pairs a recording command (Cmd) with auto-start settings: a start type, a
 * guid and a skip flag. The constructors chain so that the defaults and a fresh Cmd object are in
 * place before Init sees any bytes. OnDispose resets the type and guid, disposes Cmd and drops it.
 */
using System;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd
{
    public class TcIoTAlySPAutoStartRecording_Cmd: JsonPayload
    {
        public TcIoTAlySPAutoStartRecording_Cmd(): this(false)
        {
        }

        public TcIoTAlySPAutoStartRecording_Cmd(bool encrypted = false): base(encrypted)
        {
            AutoStartType = RecordingTemplateCmdType.Unknown;
            AutoStartGuid = Guid.Empty;
            this.Cmd = new TcIoTAlySPRecordData_Cmd();
        }

        public TcIoTAlySPAutoStartRecording_Cmd(byte[] data, bool encrypted = false): this(encrypted)
        {
            this.Init(data);
        }

        [JsonProperty(PropertyName = "autoStartType")]
        public RecordingTemplateCmdType AutoStartType { get; set; }

        [JsonProperty(PropertyName = "cmd")]
        public TcIoTAlySPRecordData_Cmd Cmd { get; set; }

        [JsonProperty(PropertyName = "autoStartGuid")]
        public Guid AutoStartGuid { get; set; }

        /// <summary>
        /// DefaultValueHandling.Include makes the serializer write skipStart even when it holds
        /// false and other settings would leave default values out, so the key appears in the
        /// output for both values.
        /// </summary>
        [JsonProperty(PropertyName = "skipStart", DefaultValueHandling = DefaultValueHandling.Include)]
        public bool SkipStart { get; set; } = false;

        protected override void OnDispose()
        {
            AutoStartType = RecordingTemplateCmdType.Unknown;
            AutoStartGuid = Guid.Empty;
            // Cmd is disposed before the reference is dropped, so the nested payload's own Dispose
            // runs as part of this one.
            this.Cmd.Dispose();
            this.Cmd = null;
        }
    }
}
