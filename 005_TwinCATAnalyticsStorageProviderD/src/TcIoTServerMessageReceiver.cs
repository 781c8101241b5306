/*
 * A concrete MessageReceiver whose ReceivedMessage does nothing, so every message its Handler
 * delivers is dropped.
 */
namespace TwinCAT.Analytics.StorageProvider.Distributor
{
    using MQTTnet;
    using MQTTnet.Client.Receiving;

    public class TcIoTServerMessageReceiver : MessageReceiver
    {

        public TcIoTServerMessageReceiver()
            : base() { }

        public override void ReceivedMessage(TcIoTServerMessage msg)
        {
        }

    }
}
