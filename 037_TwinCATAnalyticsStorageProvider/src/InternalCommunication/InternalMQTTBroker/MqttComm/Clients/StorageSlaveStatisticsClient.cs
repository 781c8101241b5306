/*
 * Publishes and receives one storage slave's statistics on a single topic built from the main
 * topic and the slave's guid. The Statistic property is shared by both directions. Sending
 * publishes it as retained raw data. Receiving refreshes it in place, or creates it on the first
 * message, and then raises NewStatisticReceived. Receiving only happens between
 * StartReceiveStatistic and StopReceiveStatistic.
 */
using System;

using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Clients
{
    public class StorageSlaveStatisticsClient : TcIoTClient
    {
        public StorageSlaveStatisticsClient(string maintopic, Guid storageSlaveGuid, ITcIoTCommunication2 com)
        {
            this.MainTopic = maintopic;
            // Built from the parts main topic, slave guid text, "Services", "Statistic" and
            // "Desc", which CreateTopic joins into one topic.
            this.StorageProviderStatisticTopic = CreateTopic(maintopic, storageSlaveGuid.ToString(), "Services", "Statistic", "Desc");
            this.Init(com, $"Internal StorageSlaveStat Client: {storageSlaveGuid}");
        }

        public event EventHandler NewStatisticReceived;
        public string StorageProviderTopic { get; }
        public string StorageProviderStatisticTopic { get; }
        public SlaveStatisticInfo Statistic { get; set; }

        public void StartReceiveStatistic()
        {
            this.AddNotification(this.StorageProviderStatisticTopic);
        }
        public void StopReceiveStatistic()
        {
            this.DeleteNotification(this.StorageProviderStatisticTopic);
        }

        /// <summary>
        /// Stores the statistic first, so it is what later parameterless sends publish; the send
        /// result is not passed back.
        /// </summary>
        public void SendStatistic(SlaveStatisticInfo statistic)
        {
            this.Statistic = statistic;
            this.SendStatistic();
        }
        /// <summary>
        /// Returns 0 without sending when no statistic is set; otherwise the statistic is published
        /// retained.
        /// </summary>
        public int SendStatistic()
        {
            if (this.Statistic != null)
                return this.SendData(this.StorageProviderStatisticTopic, this.Statistic.RawData, true);
            else
                return 0;
        }

        /// <summary>
        /// Any other topic is ignored. The first message creates the statistic object, and later
        /// messages refresh that same object, so references held by handlers stay current.
        /// </summary>
        protected override void OnBytesReceived(string notification, byte[] data)
        {
            if (notification == this.StorageProviderStatisticTopic)
            {
                if (this.Statistic != null)
                {
                    this.Statistic.Refresh(data);
                }
                else
                {
                    this.Statistic = new SlaveStatisticInfo(data, false);
                }
                this.OnNewStatisticReceived();
            }
        }

        protected void OnNewStatisticReceived()
        {
            this.NewStatisticReceived?.Invoke(this, new EventArgs());
        }
    }
}
