using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Text;

namespace TwinCAT.IoT.Communication.PayLoad
{
    /// <summary>
    /// Request command to continue, stop, restart or cancel historical data request/responeses from a server.
    /// </summary>
    public class TcIoTAlySPSetGetHistoricalState_Cmd : JsonPayload
    {

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPSetGetHistoricalState_Cmd()
        {
            // State is written as its name because of the StringEnumConverter.
            State = TcIoTAlySPSetGetHistoricalState.Continue;
            // By the names, SendDuration_ms is in milliseconds and MaxPackageSize_kb is in
            // kilobytes, so the defaults are 50 ms and 200 kb.
            SendDuration_ms = 50;
            RestartTimestamp = 0;
            MaxSampleCount = 5000;
            MaxPackageSize_kb = 200;
            // -1 is the default for UserSampleTime when built in code. A deserialized message
            // without the key gets 0.
            UserSampleTime = -1;
            ResultTopic = string.Empty;
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPSetGetHistoricalState_Cmd(byte[] data) : this(data, false) { }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPSetGetHistoricalState_Cmd(byte[] data, bool encrypted) : base(data, encrypted)
        {
            // Only the base constructor runs, so missing keys give 0 for the numbers, not the
            // parameterless defaults. For example, SendDuration_ms becomes 0 instead of 50, and no
            // fallback is applied to MaxSampleCount.
            JsonConvert.PopulateObject(JsonString, this);
        }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "state")]
        [JsonConverter(typeof(StringEnumConverter))]
        public TcIoTAlySPSetGetHistoricalState State { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "sendDuration_ms")]
        public int SendDuration_ms { get; set; }

        /// <summary>
        /// JSON, optional
        /// </summary>
        [JsonProperty(PropertyName = "restartTimestamp")]
        public long RestartTimestamp { get; set; }

        /// <summary>
        /// JSON, optional
        /// </summary>
        [JsonProperty(PropertyName = "maxSampleCount")]
        public uint MaxSampleCount { get; set; }

        /// <summary>
        /// JSON, optional
        /// </summary>
        [JsonProperty(PropertyName = "maxPackageSize_kb")]
        public int MaxPackageSize_kb { get; set; }

        /// <summary>
        /// JSON, optional
        /// </summary>
        [JsonProperty(PropertyName = "userSampleTime")]
        public long UserSampleTime { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "resultTopic")]
        public string ResultTopic { get; set; }

        /// <summary>
        /// Payload of converted data
        /// </summary>
        public byte[] ToRawData(bool encrypt)
        {
            // Both forms are indented JSON. The encrypted one is the UTF-8 bytes of the encrypted
            // text.
            if (encrypt)
                return Encoding.UTF8.GetBytes(Encryption.EncryptString(JsonConvert.SerializeObject(this, Formatting.Indented)));
            else
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>
        /// Clearing values.
        /// </summary>
        protected override void OnDispose()
        {
            // State is an enum and keeps its value after dispose.
            SendDuration_ms = 0;
            RestartTimestamp = 0;
            MaxSampleCount = 0;
            MaxPackageSize_kb = 0;
            UserSampleTime = 0;
            ResultTopic = null;
        }
    }
}
