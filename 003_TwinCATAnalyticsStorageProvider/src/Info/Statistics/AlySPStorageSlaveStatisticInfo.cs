/*
 * Statistics entry that adds process figures to SlaveStatisticInfo. It is filled from a byte
 * payload by turning the bytes into JSON and populating this object in place.
 */
using Newtonsoft.Json;
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.Info.Statistics
{
    public class AlySPStorageSlaveStatisticInfo : SlaveStatisticInfo
    {
        public AlySPStorageSlaveStatisticInfo() : base(false)
        {
            ProcessInfos = new ProcessStatisticInfo(false);
        }

        public AlySPStorageSlaveStatisticInfo(SlaveStatisticInfo slvStatInfo) : base(slvStatInfo.RawData, false)
        {
            ProcessInfos = new ProcessStatisticInfo(false);
        }

        public AlySPStorageSlaveStatisticInfo(byte[] data) : this()
        {
            if (CreateJsonString(data))
            {
                JsonConvert.PopulateObject(JsonString, this);
            }
        }

        [JsonProperty(PropertyName = "processInfos", Order = 7)]
        public ProcessStatisticInfo ProcessInfos { get; set; }

        #region public methods

        /// <summary>
        /// Json.NET's PopulateObject appends to existing lists, so Recordings and HistoricalStreams
        /// are cleared first to keep old entries from piling up. Any error is swallowed, which can
        /// leave the lists empty or half filled.
        /// </summary>
        public void Refresh(byte[] data)
        {
            try
            {
                Recordings.Clear();
                HistoricalStreams.Clear();

                if (CreateJsonString(data))
                {
                    JsonConvert.PopulateObject(JsonString, this);
                }
            }
            catch
            {
                //ignored
            }
        }
        #endregion public methods
    }
}
