using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;

namespace TwinCAT.Analytics.StorageProvider.Statistic
{
    /// <summary>
    /// Statistics record that is filled from UTF-8 JSON bytes and written back as indented JSON
    /// through RawData and ToString, with JSON names set by the attributes.
    /// </summary>
    public class TcIoTAlySPStatistic_Desc
    {
        public TcIoTAlySPStatistic_Desc()
        {
            Recordings = new List<RecordingStatisticInfo>();
            HistoricalStreams = new List<HistoricalStreamStatisticInfo>();
        }
        /// <summary>
        /// Null or empty data leaves both lists empty and Provider and Storage null. Parse errors
        /// are swallowed, so the object keeps whatever was populated before the failure.
        /// </summary>
        public TcIoTAlySPStatistic_Desc(byte[] data) : this()
        {
            if (data == null || data.Length == 0)
            {
                return;
            }
            var strData = Encoding.UTF8.GetString(data);
            try
            {
                JsonConvert.PopulateObject(strData, this);
            }
            catch
            {
            }
        }
        [JsonProperty(PropertyName = "provider")]
        public ProviderStatisticInfo Provider { get; set; }
        [JsonProperty(PropertyName = "recordings")]
        public List<RecordingStatisticInfo> Recordings { get; set; }
        [JsonProperty(PropertyName = "streams")]
        public List<HistoricalStreamStatisticInfo> HistoricalStreams { get; set; }
[JsonProperty(PropertyName = "storage")]
        public StorageStatisticInfo Storage { get; set; }

        [Browsable(false)]
        [JsonIgnore]
        public byte[] RawData
        {
            get
            {
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented));
            }
        }

        /// <summary>
        /// Updates this instance in place from new JSON bytes. Provider and Storage are overwritten
        /// only when the JSON contains them, so otherwise their previous values remain.
        /// </summary>
        public void Refresh(byte[] data)
        {
            var strData = Encoding.UTF8.GetString(data);
            try
            {
                // PopulateObject adds to existing lists rather than replacing them, so without
                // clearing, entries would pile up on each refresh. Because the clearing happens
                // inside the try, a parse failure leaves the lists empty.
                Recordings.Clear();
                HistoricalStreams.Clear();

                JsonConvert.PopulateObject(strData, this);
            }
            catch
            {
            }
        }
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        } 
    }
    public class ProviderStatisticInfo
    {
        [JsonProperty(PropertyName = "threads")]
        public int Threads { get; set; }
        [JsonProperty(PropertyName = "memory_mb")]
        public double Memory_MB { get; set; }
        [JsonProperty(PropertyName = "stored_streams")]
        public int StoredStreams
        {
            get;
            set;
        }
    }
    public class RecordingStatisticInfo
    {
        /// <summary>
        /// Guards the counters and stopwatch so concurrent ReceivedData calls update them
        /// consistently.
        /// </summary>
        object objReceiveLock = new object();
        Stopwatch sw;
        /// <summary>
        /// Megabytes received in the current rate window. It is reset whenever a rate is published.
        /// </summary>
        double receivedMB;
        /// <summary>
        /// Lifetime megabytes, never reset.
        /// </summary>
        double totalReceivedMB;
        [JsonProperty(PropertyName = "topic")]
        public string Topic { get; set; }
        [JsonProperty(PropertyName = "start")]
        public DateTime Start { get; set; }
        [JsonProperty(PropertyName = "messages_received")]
        public long MessagesReceived { get; set; }
        [JsonProperty(PropertyName = "data_received_mb")]
        public double DataReceived_MB { get; set; }
        [JsonProperty(PropertyName = "received_mb_per_sek")]
        public double Received_MB_Per_Sek { get; set; }
        /// <summary>
        /// Counts only calls with a positive size. The stopwatch starts on the first such call, and
        /// the rate is published once a window reaches 3 seconds. Passing release forces a final
        /// rate and stops timing.
        /// </summary>
        public void ReceivedData(long dataSize, bool release = false)
        {
            lock (objReceiveLock)
            {
                if (dataSize > 0)
                {
                    MessagesReceived++;

                    // Bytes are divided by 1024², so 1,572,864 bytes count as 1.5.
                    var dataMB = dataSize / (1024.0 * 1024.0);
                    receivedMB += dataMB;
                    totalReceivedMB += dataMB;
                    // The running total is kept unrounded and only the published value is rounded
                    // to 3 places.
                    DataReceived_MB = Math.Round(totalReceivedMB, 3);

                    if (sw == null)
                    {
                        sw = new Stopwatch();
                        sw.Start();
                    }
                }
                if (sw != null)
                {
                    // A call with zero size still gets here, so it can close an overdue window
                    // without adding data.
                    if (sw.Elapsed.TotalSeconds >= 3 || release)
                    {
                        // For example, 7.5 MB over 3.0 s gives 2.5, after which the window
                        // restarts from zero.
                        Received_MB_Per_Sek = Math.Round(receivedMB / sw.Elapsed.TotalSeconds, 3);
                        receivedMB = 0;
                        sw.Restart();
                    }
                    if (release)
                    {
                        sw.Stop();
                    }
                }
            }
        }
    }
}
