/*
 * Base for the internal storage channels. Every instance starts with the same fixed main topic,
 * and derived clients append service suffixes such as the ping and message paths to it. SendPingTo
 * wraps a bool in a ping description and publishes its raw bytes to any topic it is given.
 */
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Descriptions;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.MQTT;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Clients
{
    public class AlySPInternal_ChannelBase : TcIoTClient
    {
        protected const string Service_Ping = "/Ping";
        protected const string Service_Msg = "/Messages";

        public AlySPInternal_ChannelBase() : base()
        {
            this.MainTopic = CreateTopic("TcAnalyticsStorageProvider", "StorageCommunication");
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so MainTopic is already set when Init
        /// runs.
        /// </summary>
        public AlySPInternal_ChannelBase(TcIoTCommunication_MQTT com) : this()
        {
            this.Init(com);
        }

        protected int SendPingTo(string topic, bool ping)
        {
          AlySPPing_InternalDesc pingDesc = new AlySPPing_InternalDesc(false)
            {
                Ping = ping
            };
            return this.SendData(topic, pingDesc.RawData);
        }
    }
}
