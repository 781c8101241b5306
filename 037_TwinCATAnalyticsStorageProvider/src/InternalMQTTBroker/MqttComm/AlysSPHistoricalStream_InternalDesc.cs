using Newtonsoft.Json;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm
{
    /// <summary>
    /// Description of the type <see cref="TcIoTAlySPHistoricalStream_Desc"/>
    /// Contains information about the historical stream.
    /// </summary>
    public class AlysSPHistoricalStream_InternalDesc : JsonPayload
    {

        /// <summary>
        /// Creates the nested description unencrypted, so only this outer payload carries the
        /// encryption flag.
        /// </summary>
        public AlysSPHistoricalStream_InternalDesc(bool encrypted = false) : base(encrypted)
        {
            HistStreamDesc = new TcIoTAlySPHistoricalStream_Desc(false);
        }

        /// <summary>
        /// Defaults are set first, then Init overwrites HistStreamDesc from the data.
        /// </summary>
        public AlysSPHistoricalStream_InternalDesc(byte[] data, bool encrypted = false) : this(encrypted)
        {
            base.Init(data);
        }

        /// <summary>
        /// Info element for a Historical Stream.
        /// </summary>
        [JsonProperty(PropertyName = "histStreamDesc")]
        [System.ComponentModel.TypeConverterAttribute(typeof(System.ComponentModel.ExpandableObjectConverter))]
        public TcIoTAlySPHistoricalStream_Desc HistStreamDesc { get; set; }

        /// <summary>
        /// Drops the reference without disposing the nested description.
        /// </summary>
        protected override void OnDispose()
        {
            HistStreamDesc = null;
        }
    }
}
