/*
 * Reply payload that describes a target: broker guid, target name, a symbols string, cycle time,
 * system id guid and stream type. The byte constructor applies the defaults and then calls Init.
 * OnDispose writes back the same values the constructor sets, so the string properties stay empty
 * rather than null after disposal. The command payloads, by contrast, set their strings to null.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    public class TcIoTAlySPGetTargetInfo_Desc: JsonPayload
    {
        public TcIoTAlySPGetTargetInfo_Desc(): this(false)
        {

        }

        public TcIoTAlySPGetTargetInfo_Desc(bool encrypted = false): base(encrypted)
        {
            SystemID = Guid.Empty;
            Symbols = String.Empty;
            CycleTime = 0;
            BrokerGuid = Guid.Empty;
            TargetName = String.Empty;
            StreamType = string.Empty;
        }

        public TcIoTAlySPGetTargetInfo_Desc(byte[] data, bool encrypted = false): this(encrypted)
        {
            Init(data);
        }

        [ReadOnly(true)]
        [JsonProperty(PropertyName = "brokerGuid")]
        public Guid BrokerGuid

        {
            get; set;
        }

        [JsonProperty(PropertyName = "targetName")]
        public String TargetName
        {
            get; set;
        }

        /// <summary>
        /// Symbols is a single string, not a list; nothing here parses it.
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "symbols")]
        public String Symbols
        {
            get; set;
        }

        [JsonProperty(PropertyName = "cycleTime")]
        public ulong CycleTime
        {
            get; set;
        }

        /// <summary>
        /// SystemID is a Guid here, while the historical and system guid history commands carry
        /// their system id as a string.
        /// </summary>
        [JsonProperty(PropertyName = "systemID")]
        public Guid SystemID
        {
            get;set;
        }

        [JsonProperty(PropertyName = "streamType")]
        public string StreamType
        {
            get; set;
        }



        protected override void OnDispose()
        {
            SystemID = Guid.Empty;
            Symbols = String.Empty;
            CycleTime = 0;
            BrokerGuid = Guid.Empty;
            TargetName = String.Empty;
            StreamType = string.Empty;
        }
    }
}
