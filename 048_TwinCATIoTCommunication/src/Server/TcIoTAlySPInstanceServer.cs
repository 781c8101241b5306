/*
 * Serves the provider side of an analytics storage instance. It publishes event messages and the
 * record-data service description under the instance topic, and it subscribes to the service
 * command topics. Incoming commands become ServiceReceived events tagged with a ServiceType.
 * Topics are built from the inherited MainTopic, StorageProviderName and ProviderGuid, so these
 * must be set before any send or subscription. OnBytesReceived first lets the base client handle
 * the notification, then matches the topic suffix against the service constants.
 */
using TwinCAT.IoT.Communication.Client;
using System;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.PayLoad;

namespace TwinCAT.IoT.Communication.Server
{
    public class TcIoTAlySPInstanceServer : TcIoTAlySPInstanceClient
    {

        /// <summary>
        /// Suffixes appended to MainTopic/StorageProviderName/ProviderGuid. The Cmd suffixes are
        /// matched in OnBytesReceived; this Desc suffix is only published to.
        /// </summary>
        private string Service_RecordDataDesc = @"/Services/RecordData/Desc";
        private string Service_RecordDataCmd = @"/Services/RecordData/Cmd";
        private string Service_GetHistoricalData = @"/Services/GetHistoricalData/Cmd";
        private string Service_SetGetHistoricalDataStateCmd = @"/Services/SetGetHistoricalDataState/Cmd";
        private string Service_ConfigurationCmd = @"/Services/Configuration/Cmd";
        private string Service_ResetCmd = @"/Services/Reset/Cmd";
        private string Service_CancelCmd = @"/Services/Cancel/Cmd";
        private string Service_MessagesCmd = @"/Services/Messages/Cmd";
        private string Service_InfoCmd = @"/Services/Info/Cmd";
        private string Service_DeleteCmd = @"/Services/Delete/Cmd";
        private string Service_LoggerCmd = @"/Services/Logger/Cmd";

        private string Service_ReadStreamRecordsCmd = @"/Services/ReadStreamRecords/Cmd";
        private string Service_ReadHistoricalStreamsCmd = @"/Services/ReadHistoricalStreams/Cmd";
        private string Service_ReloadHistStreamsCmd = @"/Services/ReloadHistoricalStreams/Cmd";


        /// <summary>
        /// Carries the full topic, the ServiceType and the raw payload; handlers parse the payload
        /// themselves.
        /// </summary>
        public event EventHandler<TcIotAlySPInstanceServiceEventArgs> ServiceReceived;
    
        //Delegator for message event
        public int SendEventMessage(uint id, MessageSeverity severity, string message)
        {
            // The message gets the local time as its Timestamp and is disposed right after
            // sending; the send result is returned.
            using (var msg = new TcIoTAlySPEvent_Msg()
            {
                ID = id,
                Severity = severity,
                Timestamp = DateTime.Now,
                Message = message
            })
            {
                return SendEventMessage(msg);
            }
        }

        //Delegator for message event
        public int SendEventMessage(TcIoTAlySPEvent_Msg msg)
        {
            // Builds one topic per message ID, ending in Messages/{ID}, so a later message with
            // the same ID goes to the same topic.
            string topic = CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Messages", msg.ID.ToString());

            return SendData(topic, msg.RawData, true);
        }

        /// <summary>
        /// Clears messages by publishing an empty payload to their topics. Example:
        /// ClearEventMessage(3, 0) sends to Messages/1, Messages/2 and Messages/3 and returns 0,
        /// whatever each send returned. A maxMsgCount of 0 sends nothing.
        /// </summary>
        public int ClearEventMessage(int maxMsgCount, uint id)
        {
            if (id > 0)
            {
                string topic = CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Messages", id.ToString());
                
                // For a single ID, the result of that one send is returned.
                return SendData(topic, new byte[0], true);
            }
            else
            {
                for (int i = 1; i <= maxMsgCount; i++)
                {
                    string topic = CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Messages", i.ToString());

                    SendData(topic, new byte[0], true);
                }
                return 0;
            }
        }

        /// <summary>
        /// Subscribes to the twelve command topics listed here in one AddNotification call and
        /// returns its result.
        /// </summary>
        public int AddStorageProviderServiceNotification()
        {
            // Base topic MainTopic/StorageProviderName/ProviderGuid; each service suffix is
            // appended to it below.
            string mainTopic = CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString());
            var notifications = new string[] {
                CreateTopic(mainTopic,Service_RecordDataCmd),
                CreateTopic(mainTopic, Service_GetHistoricalData),
                CreateTopic(mainTopic, Service_ConfigurationCmd),
                CreateTopic(mainTopic, Service_ResetCmd),
                CreateTopic(mainTopic, Service_MessagesCmd),
                CreateTopic(mainTopic, Service_InfoCmd),
                CreateTopic(mainTopic, Service_DeleteCmd),
                CreateTopic(mainTopic, Service_CancelCmd),
                CreateTopic(mainTopic, Service_LoggerCmd),

                CreateTopic(mainTopic, Service_ReadHistoricalStreamsCmd),
                CreateTopic(mainTopic, Service_ReadStreamRecordsCmd),
                CreateTopic(mainTopic, Service_SetGetHistoricalDataStateCmd)
                
                };
            
            return AddNotification(notifications);
        }

        /// <summary>
        /// Publishes the description to the RecordData/Desc topic, with the same third argument as
        /// event messages.
        /// </summary>
        public int SendRecordDataServiceDescription(TcIoTAlySPRecordData_Desc desc)
        {

            string topic = CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), Service_RecordDataDesc);

            return SendData(topic, desc.RawData, true);
        }

        /// <summary>
        /// Protected, so subclasses can raise ServiceReceived themselves.
        /// </summary>
        protected void OnServiceReceived(string topic, TcIotAlySPInstanceServiceEventArgs.ServiceType type, byte[] data)
        {
            ServiceReceived?.Invoke(this, new TcIotAlySPInstanceServiceEventArgs(topic, type, data));
        }

        /// <summary>
        /// Base handling runs first, so inherited processing still happens for command topics.
        /// </summary>
        protected override void OnBytesReceived(string notification, byte[] data)
        {
            base.OnBytesReceived(notification, data);
            //Service
            if (notification.EndsWith(Service_RecordDataCmd))
            {
                OnServiceReceived(notification, TcIotAlySPInstanceServiceEventArgs.ServiceType.Service_RecordData, data);
            }
            else if (notification.EndsWith(Service_GetHistoricalData))
            {
                OnServiceReceived(notification, TcIotAlySPInstanceServiceEventArgs.ServiceType.Service_GetHistoricalData, data);
            }
            else if (notification.EndsWith(Service_ConfigurationCmd))
            {
                OnServiceReceived(notification, TcIotAlySPInstanceServiceEventArgs.ServiceType.Service_Configuration, data);
            }
            else if (notification.EndsWith(Service_ResetCmd))
            {
                OnServiceReceived(notification, TcIotAlySPInstanceServiceEventArgs.ServiceType.Service_Reset, data);
            }
            else if (notification.EndsWith(Service_MessagesCmd))
            {
                OnServiceReceived(notification, TcIotAlySPInstanceServiceEventArgs.ServiceType.Service_Messages, data);
            }
            else if (notification.EndsWith(Service_InfoCmd))
            {
                OnServiceReceived(notification, TcIotAlySPInstanceServiceEventArgs.ServiceType.Service_Info, data);
            }
            else if (notification.EndsWith(Service_DeleteCmd))
            {
                OnServiceReceived(notification, TcIotAlySPInstanceServiceEventArgs.ServiceType.Service_Delete, data);
            }
            else if (notification.EndsWith(Service_CancelCmd))
            {
                OnServiceReceived(notification, TcIotAlySPInstanceServiceEventArgs.ServiceType.Service_Cancel, data);
            }
            else if (notification.EndsWith(Service_LoggerCmd))
            {
                OnServiceReceived(notification, TcIotAlySPInstanceServiceEventArgs.ServiceType.Service_Logger, data);
            }
            else if (notification.EndsWith(Service_ReadStreamRecordsCmd))
            {
                OnServiceReceived(notification, TcIotAlySPInstanceServiceEventArgs.ServiceType.Service_ReadStreamRecords, data);
            }
            else if (notification.EndsWith(Service_ReadHistoricalStreamsCmd))
            {
                OnServiceReceived(notification, TcIotAlySPInstanceServiceEventArgs.ServiceType.Service_ReadHistoricalStreams, data);
            }
            else if (notification.EndsWith(Service_SetGetHistoricalDataStateCmd))
            {
                OnServiceReceived(notification, TcIotAlySPInstanceServiceEventArgs.ServiceType.Service_SetGetHistoricalDataState, data);
            }
            else if (notification.EndsWith(Service_ReloadHistStreamsCmd))
            {
                OnServiceReceived(notification, TcIotAlySPInstanceServiceEventArgs.ServiceType.Service_ReloadHistStreams, data);
            }

        }


    }
}
