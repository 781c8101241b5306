/*
 * Holds one received MQTT message: the sending client's id, the topic and the raw payload bytes,
 * all fixed by the internal constructor.
 */
namespace TwinCAT.Analytics.StorageProvider.Distributor
{
    public class TcIoTServerMessage
    {
        internal TcIoTServerMessage(string client, string topic, byte[] payload)
        {
            ClientID = client;
            Topic = topic;
            PayLoad = payload;
        }

        public string ClientID { get; }

        public string Topic { get; }

        public byte[] PayLoad { get; }

    }
}
