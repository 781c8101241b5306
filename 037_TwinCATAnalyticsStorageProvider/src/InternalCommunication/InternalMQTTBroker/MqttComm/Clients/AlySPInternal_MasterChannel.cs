/*
 * Channel on the shared main topic that both sends and listens to the broadcast ping topic. Its
 * own ping therefore comes back through its subscription, as does a ping from any other publisher
 * on that topic. Each ping that arrives raises BroadcastPingEchoed.
 */
using System;

using TwinCAT.IoT.Communication.Client;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Clients
{
    public class AlySPInternal_MasterChannel : AlySPInternal_ChannelBase
    {
        public event EventHandler BroadcastPingEchoed;

        public AlySPInternal_MasterChannel() : base()
        {
        }

        /// <summary>
        /// Routes subscription setup to AddMasterNotifications instead of a per-client topic list.
        /// </summary>
        protected override void AddNotifications()
        {
            this.AddMasterNotifications();
        }

        public int AddMasterNotifications()
        {
            return this.AddNotification(CreateTopic(this.MainTopic, Service_Ping));
        }

        public int SendBroadcastPing(bool ping)
        {
            return SendPingTo(CreateTopic(this.MainTopic, Service_Ping), ping);
        }

        protected override void OnBytesReceived(string notification, byte[] data)
        {
            base.OnBytesReceived(notification, data);
            // Exact topic match; the event carries no payload, so the ping value sent is not
            // passed on.
            if (notification == CreateTopic(this.MainTopic, Service_Ping))
            {
                this.BroadcastPingEchoed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
