/*
 * Command payload that asks for the history of one system guid, given as a string, and names the
 * topic for the result. Both strings are empty before Init runs and become null in OnDispose.
 */
using System;
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd
{
    public class TcIoTAlySPGetSystemGuidHistory_Cmd: JsonPayload
    {
        public TcIoTAlySPGetSystemGuidHistory_Cmd() : this(false)
        {
        }

        public TcIoTAlySPGetSystemGuidHistory_Cmd(bool encrypted = false) : base(encrypted)
        {
            SystemGuid = String.Empty;
            ResultTopic = String.Empty;
        }

        public TcIoTAlySPGetSystemGuidHistory_Cmd(byte[] data, bool encrypted = false) : this(encrypted)
        {
            Init(data);
        }

        [JsonProperty(PropertyName = "systemGuid")]
        public string SystemGuid { get; set; }

        [JsonProperty(PropertyName = "resultTopic")]
        public string ResultTopic { get;set; }

        protected override void OnDispose()
        {
            SystemGuid = null;
            ResultTopic = null;
        }
    }
}
