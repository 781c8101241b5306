/*
 * Publishes and receives the storage provider's statistic descriptor over one topic built from
 * MainTopic and ProviderGuid. That topic is fixed in _Init, and the ProviderGuid setter takes
 * effect only while Communication is null, so the GUID must be set before initialisation. Incoming
 * payloads on the topic refresh or create Statistic and then raise NewStatisticReceived. Outgoing
 * sends use the current Statistic, and slave statistics go to a per-slave topic that carries the
 * slave's GUID.
 */
using System;
using System.Threading.Tasks;

using TwinCAT.IoT.Definition;

using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;


namespace TwinCAT.Analytics.StorageProvider.Communication.Client
{
    public class TcAlyStorageProviderStatisticClient : TcIoTClientBase, ITcAlyStorageProviderStatisticClient
    {
        #region Member
        private string _StorageProviderStatisticTopic;
        private Guid _ProviderGuid;
        #endregion

        #region Async methods
        public async Task StartReceiveStatisticAsync()
        {
            await this.AddNotificationAsync(_StorageProviderStatisticTopic);
            // The flag is updated only after the subscription call completes, and it is not
            // updated if that call throws.
            this.ReceiveStatistics = true;
        }

        public async Task StopReceiveStatisticAsync()
        {
            await this.DeleteNotificationAsync(_StorageProviderStatisticTopic);
            this.ReceiveStatistics = false;
        }

        public Task<int> SendStatisticAsync(TcIoTAlySPStatistic_Desc statistic)
        {
            this.Statistic = statistic;
            return this.SendStatisticAsync();
        }

        public Task<int> SendStatisticAsync()
        {
            if (this.Statistic != null)
            {
                return this.SendDataAsync(_StorageProviderStatisticTopic, this.Statistic.RawData, true);
            }
            else
            {
                // Returns 10 without sending anything when no Statistic has been set or received.
                return Task.FromResult<int>(10);
            }
        }

        public Task<int> SendSlaveStatisticsAsync(AlySPStorageSlaveStatisticInfo slaveStatisticInfo)
        {
            // The topic carries the slave's GUID under "Slaves", unlike the provider-level topic
            // from _Init.
            return this.SendDataAsync(TcIoTClientBase.CreateTopic(this.MainTopic, "TcAnalyticsStorageProvider", this.ProviderGuid.ToString(), "Slaves", slaveStatisticInfo.GUID.ToString(), "/Services/Statistic/Desc"), slaveStatisticInfo.RawData, true);
        }
        #endregion

        #region Non-Blocking methods
        /// <summary>
        /// Defaults to true, so _Init subscribes automatically unless this is set to false before
        /// initialisation.
        /// </summary>
        public bool ReceiveStatistics { get; set; } = true;

        public event EventHandler NewStatisticReceived;

        public TcAlyStorageProviderStatisticClient(ITcIoTClientInstanceFactory clientFactory) : base(clientFactory.CreateTcIoTClientInstance())
        {
        }

        public Guid ProviderGuid
        {
            get => _ProviderGuid;
            set
            {
                // Assignments are ignored once Communication is set, which keeps the GUID
                // consistent with the topic computed in _Init.
                if (this.Communication == null && _ProviderGuid != value)
                    _ProviderGuid = value;
            }
        }

        public TcIoTAlySPStatistic_Desc Statistic { get; set; }

        protected override void _Init(ITcIoTCommunication2 communication, string identifier = "")
        {
            base._Init(communication, identifier);
            // The topic is computed once from the current MainTopic and ProviderGuid; later
            // changes to either do not update it.
            this._StorageProviderStatisticTopic = TcIoTClientBase.CreateTopic(this.MainTopic, "TcAnalyticsStorageProvider", this.ProviderGuid.ToString(), "/Services/Statistic/Desc");
            if (this.ReceiveStatistics)
            {
                this.StartReceiveStatistic();
            }
        }

        public void StartReceiveStatistic()
        {
            this.AddNotification(this._StorageProviderStatisticTopic);
            this.ReceiveStatistics = true;
        }

        public void StopReceiveStatistic()
        {
            this.DeleteNotification(this._StorageProviderStatisticTopic);
            this.ReceiveStatistics = false;
        }

        public int SendStatistic(TcIoTAlySPStatistic_Desc statistic)
        {
            this.Statistic = statistic;
            return this.SendStatistic();
        }

        public int SendStatistic()
        {
            if (this.Statistic != null)
            {
                return base.SendData(this._StorageProviderStatisticTopic, this.Statistic.RawData, true);
            }
            else
            {
                return 10;
            }
        }

        public int SendSlaveStatistics(AlySPStorageSlaveStatisticInfo slaveStatisticInfo)
        {
            return base.SendData(CreateTopic(this.MainTopic, "TcAnalyticsStorageProvider", this.ProviderGuid.ToString(), "Slaves", slaveStatisticInfo.GUID.ToString(), "/Services/Statistic/Desc"), slaveStatisticInfo.RawData, true);
        }

        protected override void OnBytesReceived(string notification, byte[] data)
        {
            // An exact string comparison; this override ignores notifications on any other topic.
            if (notification == this._StorageProviderStatisticTopic)
            {
                if (this.Statistic != null)
                {
                    // Refresh updates the existing object in place, so handlers holding a
                    // reference to Statistic see the new values.
                    this.Statistic.Refresh(data);
                }
                else
                {
                    this.Statistic = new TcIoTAlySPStatistic_Desc(data, false);
                }
                this.OnNewStatisticReceived();
            }
        }

        protected void OnNewStatisticReceived()
        {
            if (this.NewStatisticReceived != null)
            {
                this.NewStatisticReceived(this, new EventArgs());
            }
        }
        #endregion
    }
}
