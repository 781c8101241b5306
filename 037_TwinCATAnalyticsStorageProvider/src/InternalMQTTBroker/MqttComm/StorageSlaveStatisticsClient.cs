/*
 * This client publishes and receives one storage instance's statistics on MainTopic, then the
 * GUID, then Services/Statistic/Desc, the same levels the controller subscribes to through
 * Service_StatisticDesc. On the sending side, SendStatistic stores the object and publishes its
 * RawData with the retain flag. On the receiving side, StartReceiveStatistic subscribes, and
 * OnBytesReceived refreshes the held Statistic in place, or creates it from the first payload,
 * before raising NewStatisticReceived. The Statistic property is shared by both paths.
 */
using TwinCAT.IoT.Communication.Client;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using System;

namespace TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm
{
    public class StorageSlaveStatisticsClient : TcIoTClient
    {
        #region Constructor
        /// <summary>
        /// Create new instance of StorageSlaveStatisticsClient
        /// </summary>
        public StorageSlaveStatisticsClient(string maintopic, Guid storageSlaveGuid, IoT.Definition.ITcIoTCommunication com, bool connect = true) : base()
        {

            MainTopic = maintopic;
            // These levels are given without leading slashes, unlike the "/..." suffixes in the
            // other clients.
            StorageProviderStatisticTopic = CreateTopic(new string[] { maintopic, storageSlaveGuid.ToString(), "Services", "Statistic", "Desc" });

            this.Init(com);
        }
        #endregion Constructor

        #region Delegates
        public event EventHandler NewStatisticReceived;
        #endregion Delegates

        #region Properties
        public string StorageProviderTopic { get; }
        public string StorageProviderStatisticTopic { get; }
        public SlaveStatisticInfo Statistic { get; set; }
        #endregion Properties

        #region Methods
        #region Communication

        /// <summary>
        /// define topics to receive storage statistics
        /// </summary>
        public void StartReceiveStatistic()
        {
            AddNotification(StorageProviderStatisticTopic);
        }

        /// <summary>
        /// Remove statistic notificatin
        /// </summary>
        public void StopReceiveStatistic()
        {
            DeleteNotification(StorageProviderStatisticTopic);
        }

        /// <summary>
        /// Sends defined/set statistic via MQTT
        /// </summary>
        public void SendStatistic(SlaveStatisticInfo statistic)
        {
            // This overwrites the held statistic, and this overload discards the send result.
            Statistic = statistic;
            SendStatistic();
        }

        /// <summary>
        /// sends local statistic via MQTT
        /// </summary>
        public int SendStatistic()
        {
            // It returns 0 without sending anything when no statistic has been set or received
            // yet.
            if (Statistic is not null)
            {
                return SendData(StorageProviderStatisticTopic, Statistic.RawData, true);
            }
            else
            {
                return 0;
            }
        }

        protected override void OnBytesReceived(string notification, byte[] data)
        {
            // Unlike the other clients here, this handler does not call the base handler first.
            // Topics other than the statistic topic are ignored.
            if (notification == StorageProviderStatisticTopic)
            {
                if (Statistic is not null)
                {
                    // Refresh is applied to the existing instance, so code holding that reference
                    // keeps the same object.
                    Statistic.Refresh(data);
                }
                else
                {
                    // The first payload received creates the instance, so after this Statistic is
                    // never null.
                    Statistic = new(data, false);
                }
                OnNewStatisticReceived();
            }
        }

        protected void OnNewStatisticReceived()
        {
            if (NewStatisticReceived is not null)
            {
                // The event carries empty EventArgs, so listeners read the Statistic property for
                // the new values.
                NewStatisticReceived(this, new EventArgs());
            }
        }
        #endregion Communication
        #endregion Methods
    }
}
