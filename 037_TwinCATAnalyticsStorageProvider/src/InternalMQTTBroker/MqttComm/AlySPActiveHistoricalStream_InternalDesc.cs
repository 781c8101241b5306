using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm
{
    /// <summary>
    /// Description of type <see cref="TcIoTAlySPActiveHistoricalStreams_Desc"/>. 
    /// Contains a list with descriptions of all current active historical streams
    /// </summary>
    public class AlySPActiveHistoricalStream_InternalDesc : JsonPayload
    {

        /// <summary>
        /// List with descriptions of currently active historical streams
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "activHistoricalStreams")]
        public List<HistoricalStream> ActiveHistoricalStreams { get; set; }

        /// <summary>
        /// Starts with an empty list so consumers can iterate without a null check.
        /// </summary>
        public AlySPActiveHistoricalStream_InternalDesc(bool encrypted = false) : base(encrypted)
        {
            ActiveHistoricalStreams = new List<HistoricalStream>();
        }

        /// <summary>
        /// Defaults are set first, then Init fills the list from the data.
        /// </summary>
        public AlySPActiveHistoricalStream_InternalDesc(byte[] data, bool encrypted = false) : this(encrypted)
        {
            base.Init(data);
        }

        /// <summary>
        /// Disposes every stream before clearing the list. Returning early on null makes a repeated
        /// dispose do nothing.
        /// </summary>
        protected override void OnDispose()
        {

            //if not null dispose all streams
            if (ActiveHistoricalStreams == null)
                return;

            // A null entry in the list would throw here.
            foreach (var stream in ActiveHistoricalStreams)
                stream.Dispose();

            ActiveHistoricalStreams.Clear();
            ActiveHistoricalStreams = null;

        }
    }
}
