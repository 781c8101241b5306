/*
 * Tracks incoming data for one recording: the message count, total megabytes received and a
 * receive rate recomputed over windows of at least three seconds. The public properties are
 * serialized through Newtonsoft under their JSON names. ReceivedData is the only writer of the
 * counters and runs under a lock, and Copy takes a plain snapshot for reporting.
 */
using System.Diagnostics;

namespace TwinCAT.Analytics.StorageProvider.Info.Statistics
{
    public class RecordingStatisticInfo
    {
        public RecordingStatisticInfo() { }

        [Newtonsoft.Json.JsonProperty(PropertyName = "topic")]
        public string Topic { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "start")]
        public DateTime Start { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "messages_Received")]
        public long MessagesReceived { get; set; } = 0;

        [Newtonsoft.Json.JsonProperty(PropertyName = "data_Received_mb")]
        public double DataReceived_MB { get; set; } = 0;

        [Newtonsoft.Json.JsonProperty(PropertyName = "Received_mb_per_sek")]
        public double Received_MB_Per_Sek { get; set; } = 0;

        private Stopwatch? sw;
        private double receivedMB = 0;
        private double totalReceivedMB = 0;

        private object objReceiveLock = new();
        /// <summary>
        /// A positive dataSize adds to the totals and starts the stopwatch on first use. Example:
        /// 1,048,576 bytes adds 1 MB, and 3 MB over 3 s gives 1.0.
        /// </summary>
        public void ReceivedData(long dataSize, bool release = false)
        {
            lock (objReceiveLock)
            {
                if (dataSize > 0)
                {
                    MessagesReceived++;
                    var mb = dataSize / 1048576.0;
                    receivedMB += mb;
                    totalReceivedMB += mb;
                    DataReceived_MB = Math.Round(totalReceivedMB, 3);

                    if (sw is null)
                    {
                        sw = new();
                        sw.Start();
                    }
                }

                // Runs even when dataSize is 0, so a release call with no data still closes the
                // current window, computes a rate and stops the stopwatch, once any data has
                // arrived.
                if(sw is not null)
                {
                    if (sw.Elapsed.TotalSeconds >= 3 || release)
                    {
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


        /// <summary>
        /// The snapshot has no stopwatch or running totals, so ReceivedData on it counts again from
        /// zero.
        /// </summary>
        public RecordingStatisticInfo Copy()
        {
            return new()
            {
                Topic = Topic,
                Start = Start,
                MessagesReceived = MessagesReceived,
                DataReceived_MB = DataReceived_MB,
                Received_MB_Per_Sek = Received_MB_Per_Sek,
            };
        }
    }
}
