/*
 * Command payload that asks for target information by broker guid and target name, with the topic
 * for the reply. The byte constructor sets empty defaults and then calls Init. OnDispose clears
 * the guid and sets both strings to null.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd
{
    public class TcIoTAlySPGetTargetInfo_Cmd: JsonPayload
    {
        public TcIoTAlySPGetTargetInfo_Cmd(): this(false)
        {
        }

        public TcIoTAlySPGetTargetInfo_Cmd(bool encrypted = false): base(encrypted)
        {
            BrokerGuid = Guid.Empty;
            TargetName = String.Empty;
            ResultTopic = String.Empty;  
        }

        public TcIoTAlySPGetTargetInfo_Cmd(byte[] data, bool encrypted = false): this(encrypted)
        {
            Init(data);
        }

        /// <summary>
        /// ReadOnly(true) only marks the property for property editors; it does not stop JSON from
        /// setting it.
        /// </summary>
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


        [JsonProperty(PropertyName = "resultTopic")]
        public String ResultTopic
        {
            get; set;
        }

        protected override void OnDispose()
        {
            BrokerGuid = Guid.Empty;
            TargetName = null;
            ResultTopic = null;
        }
    }
}
