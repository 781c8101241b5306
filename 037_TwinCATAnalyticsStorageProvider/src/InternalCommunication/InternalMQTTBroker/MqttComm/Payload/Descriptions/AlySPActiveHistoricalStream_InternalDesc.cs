/*
 * Carries a list of historical streams as a JSON payload under the key activeHistoricalStreams. It
 * is either created empty and filled before sending, or rebuilt from received bytes, and on
 * dispose it releases every stream it holds.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Descriptions
{
    public class AlySPActiveHistoricalStream_InternalDesc : JsonPayload
    {
        public AlySPActiveHistoricalStream_InternalDesc(bool encrypted = false)
            : base(encrypted)
        {
            this.ActiveHistoricalStreams = new List<HistoricalStream>();
        }

        /// <summary>
        /// Chains to the other constructor first, so the list already exists before Init(data) is
        /// applied.
        /// </summary>
        public AlySPActiveHistoricalStream_InternalDesc(byte[] data, bool encrypted = false) : this(encrypted)
        {
            this.Init(data);
        }

        [JsonProperty(PropertyName = "activeHistoricalStreams")]
        public System.Collections.Generic.List<HistoricalStream> ActiveHistoricalStreams { get; set; }

        protected override void OnDispose()
        {
            // The null check lets OnDispose run safely on a payload whose list was already
            // released or set to null.
            if (ActiveHistoricalStreams == null)
                return;

            foreach (var stream in ActiveHistoricalStreams)
            {
                stream.Dispose();
            }
            ActiveHistoricalStreams.Clear();
            ActiveHistoricalStreams = null;
        }
    }
}
