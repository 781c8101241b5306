/*
 * Turns incoming bytes on ping topics into a typed ServiceReceived event, and publishes or clears
 * numbered trace messages on top of the client endpoint base. Subclasses override OnBytesReceived
 * and AddEndpointNotifications and call these versions first, so the ping handling and its two
 * subscriptions stay in place. Each message goes to its own topic, built from Service_Msg and the
 * message ID. ClearEventMessage publishes empty payloads to topics of that same shape.
 */
namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Clients
{
    using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Helper;
    using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload;
    using TwinCAT.IoT.Communication;
    using TwinCAT.IoT.Communication.Client;
    using TwinCAT.IoT.Communication.Helper;

    public class AlySPInternal_ReceiverEndpoint : AlySPInternal_ClientEndpoint
    {
        public AlySPInternal_ReceiverEndpoint(string clientIdentification) : base(clientIdentification)
        {
        }

        public event System.EventHandler<AlySPStorageSlaveServiceEventArgs> ServiceReceived;

        /// <summary>
        /// Raises ServiceReceived with a newly built args object; if nothing is subscribed, nothing
        /// happens. Subclasses call it from their own dispatch code.
        /// </summary>
        protected void OnServiceReceived(string topic, AlySPStorageSlaveServiceEventArgs.ServiceType type, byte[] data)
        {
            ServiceReceived?.Invoke(this, new AlySPStorageSlaveServiceEventArgs(topic, type, data));
        }

        protected override void OnBytesReceived(string notification, byte[] data)
        {
            base.OnBytesReceived(notification, data);
            // Matched by suffix rather than by equality, so a ping on either subscribed topic,
            // client-specific or under MainTopic, raises the same Ping event.
            if (notification.EndsWith(Service_Ping))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.Ping, data);
            }
        }

        public override int AddEndpointNotifications()
        {
            // Subscribes to the ping service twice, once under this client's topic and once under
            // MainTopic; the base AddNotification result is returned.
            string[] o_Notifications = new string[]
            {
                CreateClientTopic(Service_Ping),
                TcIoTClient.CreateTopic(MainTopic, Service_Ping),
            };
            return base.AddNotification(o_Notifications);
        }

        private int sendMessage(TcIoTAlySP_InternalMsg msg)
        {
            // The message ID becomes an extra topic part, so each ID gets its own topic.
            return base.SendData(CreateClientTopic(Service_Msg, msg.MessageID.ToString()), msg.RawData);
        }
        public int sendMessage(uint id, TwinCAT.Analytics.StorageProvider.InternalComm.Helper.InternalCommunicationTraceSeverity severity, System.DateTime timestamp, string message)
        {
            // The message object is disposed once the send returns; the method returns the
            // SendData result.
            using (TcIoTAlySP_InternalMsg h = new TcIoTAlySP_InternalMsg(false))
            {
                h.MessageID = id;
                h.Severity = severity;
                h.Timestamp = timestamp;
                h.Message = message;
                return sendMessage(h);
            }
        }

        public int ClearEventMessage(int maxMsgCount, uint id)
        {
            // An id of 0 means all: it publishes an empty payload with the extra true flag to the
            // topics for IDs 1 through maxMsgCount (3 gives IDs 1, 2 and 3) and returns 0 whatever
            // those sends return; a maxMsgCount of 0 or less sends nothing. Any other id clears
            // only that one topic and returns its SendData result.
            if (id == 0)
            {
                //Clear all:
                for (uint i = 1; i <= maxMsgCount; ++i)
                {
                    base.SendData(CreateClientTopic(Service_Msg, i.ToString()), new byte[0], true);
                }
            }
            else
            {
                return base.SendData(CreateClientTopic(Service_Msg, id.ToString()), new byte[0], true);                
            }
            return 0;
        }
    }
}
