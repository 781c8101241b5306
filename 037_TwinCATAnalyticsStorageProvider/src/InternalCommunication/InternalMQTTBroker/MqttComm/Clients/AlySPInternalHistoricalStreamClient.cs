/*
 * Sends historical stream descriptions over a communication connection it is handed, bound to a
 * main topic and a stream topic fixed at construction. The typed overload passes on only the
 * description's raw bytes. The client registers no notifications, so it sends and never receives.
 */
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Descriptions;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Clients
{
    public class AlySPInternalHistoricalStreamClient : TcIoTBinaryStreamThinClient
    {
        public AlySPInternalHistoricalStreamClient(ITcIoTCommunication2 com, string mainTopic, string streamTopic)
        {
            this.MainTopic = mainTopic;
            this.StreamTopic = streamTopic;
            this.Init(com, "InternalHistStreamClient: " + streamTopic);
        }

        /// <summary>
        /// Left empty, so Init leads to no subscriptions for this client.
        /// </summary>
        protected override void AddNotifications()
        {
        }
        public int SendStreamDescription(AlySPHistoricalStream_InternalDesc desc)
        {
            return this.SendStreamDescription(desc.RawData);
        }
    }
}
