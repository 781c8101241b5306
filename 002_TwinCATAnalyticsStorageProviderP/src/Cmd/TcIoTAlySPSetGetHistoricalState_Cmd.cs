/*
 * Holds the settings of a historical-data request as a JSON payload: a State, send timing, limits
 * on samples and package size, a restart timestamp, a user sample time and a result topic. The
 * parameterless and encrypted constructors fill in defaults. The byte-array constructor sets those
 * same defaults before it hands the data to Init.
 */
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd
{
    public class TcIoTAlySPSetGetHistoricalState_Cmd : JsonPayload
    {
        public TcIoTAlySPSetGetHistoricalState_Cmd()
            : this(false)
        {
        }

        public TcIoTAlySPSetGetHistoricalState_Cmd(bool encrypted = false)
            : base(encrypted)
        {
            State = ASP_Enum.TcIoTAlySPSetGetHistoricalState.Continue;
            SendDuration_ms = 50;
            RestartTimestamp = 0;
            MaxSampleCount = 5000;
            MaxPackageSize_kb = 200;
            UserSampleTime = -1;
            ResultTopic = string.Empty;
        }

        public TcIoTAlySPSetGetHistoricalState_Cmd(byte[] data, bool encrypted = false)
          : this(encrypted)
        {
            // Runs only after this(encrypted) has set the defaults, so any value Init assigns
            // replaces the default.
            Init(data);
        }


        [JsonProperty(PropertyName = "state")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ASP_Enum.TcIoTAlySPSetGetHistoricalState State { get; set; }

        [JsonProperty(PropertyName = "sendDuration_ms")]
        public int SendDuration_ms { get; set; }

        [JsonProperty(PropertyName = "restartTimestamp")]
        public long RestartTimestamp { get; set; }

        [JsonProperty(PropertyName = "maxSampleCount")]
        public uint MaxSampleCount { get; set; }

        [JsonProperty(PropertyName = "maxPackageSize_kb")]
        public int MaxPackageSize_kb { get; set; }

        [JsonProperty(PropertyName = "userSampleTime")]
        public long UserSampleTime { get; set; }

        [JsonProperty(PropertyName = "resultTopic")]
        public string ResultTopic { get; set; }

        /// <summary>
        /// Sets the numeric settings to zero, not back to their constructor defaults, and drops
        /// ResultTopic; State keeps its value.
        /// </summary>
        protected override void OnDispose()
        {
            SendDuration_ms = 0;
            RestartTimestamp = 0;
            MaxSampleCount = 0;
            MaxPackageSize_kb = 0;
            UserSampleTime = 0;
            ResultTopic = default!;
        }
    }
}
