/*
 * JSON payload that carries only the key of the cleanup to stop. It starts as Guid.Empty, and the
 * byte-array constructor then hands the data to Init.
 */
using System;

using JsonProperty = Newtonsoft.Json.JsonPropertyAttribute;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Commandos
{
    public class TcIoTAlySPInternal_StopCleanup_Cmd : JsonPayload
    {
        public TcIoTAlySPInternal_StopCleanup_Cmd(bool encrypted = false) : base(encrypted)
        {
            this.CleanupKey = Guid.Empty;
        }

        public TcIoTAlySPInternal_StopCleanup_Cmd(byte[] data, bool encrypted = false) : this(encrypted)
        {
            this.Init(data);
        }

        [JsonProperty("cleanupKey")]
        public Guid CleanupKey { get; set; }

        /// <summary>
        /// Disposal just returns the key to Guid.Empty.
        /// </summary>
        protected override void OnDispose()
        {
            this.CleanupKey = Guid.Empty;
        }
    }
}
