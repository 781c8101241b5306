/*
 * Wraps the binary stream thin client so that one historical stream's description can be published
 * on a given main and stream topic. The constructor stores both topics and then calls Init with
 * the communication object. SendStreamDescription sends the description's raw bytes, or an empty
 * byte array when the description carries no inner stream description.
 */
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Descriptions;
using TwinCAT.IoT.Communication.Client;

namespace TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm
{
    public class AlySPInternalHistoricalStreamClient : TcIoTBinaryStreamThinClient
    {
        #region Constructor
        public AlySPInternalHistoricalStreamClient(IoT.Definition.ITcIoTCommunication com, string mainTopic, string streamTopic, bool connect = true) : base()
        {
            MainTopic = mainTopic;
            StreamTopic = streamTopic;

            Init(com);
        }
        #endregion Constructor

        #region publicMethods
        #region Send
        public int SendStreamDescription(AlysSPHistoricalStream_InternalDesc desc)
        {
            if (desc.HistStreamDesc != null)
            {
                return base.SendStreamDescription(desc.RawData);
            }
            else
            {
                // With no inner stream description, an empty payload is sent instead of RawData,
                // so callers still get the base send's return value rather than an exception.
                return base.SendStreamDescription(new byte[] { });
            }
        }
        #endregion Send
        #endregion publicMethods
    }
}
