/*
 * Bundles the input for a historical-stream query with a GUID for a globally active historical
 * stream, as a JSON payload that can be read from bytes or written with ToRawData. Both members
 * are public fields; the ReadOnly attribute only marks them read-only for component designers, so
 * code can still assign them.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper.CommandInputs;

namespace TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm
{
    public class TcIoTAlySPInternal_GetHistorical_Cmd : JsonPayload
    {
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "getHistoricalInput")]
        public GetHistoricalStreamInput GetHistoricalInput;

        [ReadOnly(true)]
        [JsonProperty(PropertyName = "globalActiveHistStreamGuid")]
        public Guid GlobalActiveHistStreamGuid;


        /// <summary>
        /// Starts with an empty GUID and a fresh input object, so neither field is null before Init
        /// runs.
        /// </summary>
        public TcIoTAlySPInternal_GetHistorical_Cmd(bool encrypted = false) : base(encrypted)
        {
            GlobalActiveHistStreamGuid = Guid.Empty;
            GetHistoricalInput = new GetHistoricalStreamInput();
        }

        public TcIoTAlySPInternal_GetHistorical_Cmd(byte[] data) : this(data, false)
        {
        }

        public TcIoTAlySPInternal_GetHistorical_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            base.Init(data);
        }
        /// <summary>
        /// Produces indented JSON; with encrypt true the JSON string is encrypted first, and the
        /// result is UTF-8 encoded.
        /// </summary>
        public byte[] ToRawData(bool encrypt)
        {
            if (encrypt)
            {
                return System.Text.Encoding.UTF8.GetBytes(TwinCAT.IoT.Encryption.EncryptString(JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented)));
            }
            return System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented));
        }
        protected override void OnDispose()
        {
            // Resets the GUID and disposes the input object held by this command.
            GlobalActiveHistStreamGuid = Guid.Empty;
            GetHistoricalInput.Dispose();
        }
    }
}
