using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;

namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    /// <summary>
    /// Usage statistics. The lists start empty. Provider, RuleEngine and Storage stay null until
    /// data supplies them.
    /// </summary>
    public class TcIoTAlySPStatistic_Desc : JsonPayload
    {
        public TcIoTAlySPStatistic_Desc(bool encrypted = false) : base(encrypted)
        {
            Recordings = new List<RecordingStatisticInfo>();
            HistoricalStreams = new List<HistoricalStreamStatisticInfo>();
            Storages = new List<AlySPStorageSlaveStatisticInfo>();
        }

        public TcIoTAlySPStatistic_Desc(byte[] data, bool encrypted = false) : this(encrypted)
        {
            Init(data);
        }

        [JsonProperty(PropertyName = "storages")]
        public List<AlySPStorageSlaveStatisticInfo> Storages { get; set; }
        [JsonProperty(PropertyName = "provider")]
        public ProviderStatisticInfo Provider { get; set; }
        [JsonProperty(PropertyName = "recordings")]
        public List<RecordingStatisticInfo> Recordings { get; set; }
        [JsonProperty(PropertyName = "ruleEngine")]
        public RuleEngineStatisticInfo RuleEngine { get; set; }
        [JsonProperty(PropertyName = "streams")]
        public List<HistoricalStreamStatisticInfo> HistoricalStreams { get; set; }
        [JsonProperty(PropertyName = "storage")]
        public StorageStatisticInfo Storage { get; set; }

        /// <summary>
        /// Updates this instance in place. The lists are emptied first because PopulateObject
        /// appends to existing lists rather than replacing them, which would duplicate entries.
        /// Storages is cleared as well. Any exception is swallowed, which
        /// can leave the lists empty.
        /// </summary>
        public void Refresh(byte[] data)
        {
            try
            {
                Recordings.Clear();
                HistoricalStreams.Clear();
                Storages?.Clear();

                if (CreateJsonString(data))
                {
                    JsonConvert.PopulateObject(JsonString, this);
                }
            }
            catch { }
        }
    }
}
