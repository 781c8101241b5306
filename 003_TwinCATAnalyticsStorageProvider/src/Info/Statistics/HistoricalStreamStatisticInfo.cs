/*
 * Tracks outgoing data for one historical stream: the message count, total megabytes sent and a
 * send rate recomputed over windows of at least three seconds. The public properties are
 * serialized through Newtonsoft under snake_case names. DataSent writes the counters under a lock,
 * and Copy takes a plain snapshot for reporting.
 */
using System.Diagnostics;

namespace TwinCAT.Analytics.StorageProvider.Info.Statistics
{
    public class HistoricalStreamStatisticInfo
    {
        public HistoricalStreamStatisticInfo() { }

        [Newtonsoft.Json.JsonProperty(PropertyName = "topic")]
        public string Topic { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "start")]
        public DateTime Start { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "messages_send")]
        public long MessagesSend { get; set; } = 0;

        [Newtonsoft.Json.JsonProperty(PropertyName = "data_send_mb")]
        public double DataSend_MB { get; set; } = 0;

        [Newtonsoft.Json.JsonProperty(PropertyName = "send_mb_per_sek")]
        public double Send_MB_Per_Sek { get; set; } = 0;

        private Stopwatch? sw;
        private double sendMB = 0;
        private double totalMB = 0;

        private object objSendLock = new();
        /// <summary>
        /// Adds dataSize bytes to the totals. Once the window is 3 s old, or release is set, it
        /// turns the window's megabytes into a rate and starts a new window. Example: 6,291,456
        /// bytes over 4 s is 6 MB, giving 1.5. A dataSize of 0 or below changes nothing, release
        /// included.
        /// </summary>
        public void DataSent(long dataSize, bool release = false)
        {
            lock (objSendLock)
            {
                if (dataSize > 0)
                {
                    MessagesSend++;
                    var mb = dataSize / 1048576.0;
                    sendMB += mb;
                    totalMB += mb;
                    DataSend_MB = Math.Round(totalMB, 3);

                    if (sw is null)
                    {
                        sw = new();
                        sw.Start();
                    }

                    if (sw.Elapsed.TotalSeconds >= 3 || release)
                    {
                        Send_MB_Per_Sek = Math.Round(sendMB / sw.Elapsed.TotalSeconds, 3);
                        sendMB = 0;
                        sw.Restart();
                    }

                    if (release)
                    {
                        sw.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// The snapshot has no stopwatch or running totals, so calling DataSent on it restarts
        /// DataSend_MB from zero.
        /// </summary>
        public HistoricalStreamStatisticInfo Copy()
        {
            return new()
            {
                Topic = Topic,
                Start = Start,
                MessagesSend = MessagesSend,
                DataSend_MB = DataSend_MB,
                Send_MB_Per_Sek = Send_MB_Per_Sek,
            };
        }
    }
}
