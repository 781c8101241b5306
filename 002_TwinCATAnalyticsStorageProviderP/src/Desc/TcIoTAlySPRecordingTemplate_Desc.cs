/*
 * Descriptor for a recording template: the recording command to run, a comment and the template
 * guid. Unlike the other payloads, RecordingCmd starts as null, so readers must check it. Clone
 * rebuilds the object from RawData through the byte constructor instead of copying properties one
 * by one.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    public class TcIoTAlySPRecordingTemplate_Desc: JsonPayload
    {
        public TcIoTAlySPRecordingTemplate_Desc(bool encrypted = false): base(encrypted)
        {
            RecordingCmd = null;
            Comment = String.Empty;
            RecordingTemplateGuid = Guid.Empty;
        }

        public TcIoTAlySPRecordingTemplate_Desc(byte[] data, bool encrypted = false): this(encrypted)
        {
            Init(data);
        }

        [JsonProperty(PropertyName = "recordingCmd")]
        public TcIoTAlySPRecordData_Cmd RecordingCmd { get; set; }

        [JsonProperty(PropertyName = "comment")]
        public String Comment { get; set; }

        [JsonProperty(PropertyName = "recordingTemplateGuid")]
        public Guid RecordingTemplateGuid { get; set; }

        public TcIoTAlySPRecordingTemplate_Desc Clone()
        {
            // No encrypted flag is passed, so the copy is created with encrypted=false whatever
            // this instance used.
            return new TcIoTAlySPRecordingTemplate_Desc(this.RawData);
        }

        protected override void OnDispose()
        {
            RecordingCmd = null;
            Comment = String.Empty;
            RecordingTemplateGuid = Guid.Empty;
        }
    }
}
