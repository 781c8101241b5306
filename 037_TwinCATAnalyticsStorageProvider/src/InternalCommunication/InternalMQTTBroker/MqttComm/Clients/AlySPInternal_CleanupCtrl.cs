/*
 * Controller side of a cleanup pair. It listens for the paired client's instance description and
 * for per-key cleanup descriptions, and raises both through the DataReceived event it inherits. It
 * sends the cleanup commands and the record lists to the client topic that an
 * AlySPInternal_CleanupClient with the same Guid subscribes to. Commands are sent without the
 * retain flag, while descriptions and record lists are sent retained.
 */
using System;

using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Helper;
using TwinCAT.IoT.Communication.Client;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Clients
{
    public class AlySPInternal_CleanupCtrl : AlySPInternal_ControllerEndpoint
    {
        /// <summary>
        /// Uses the same "Cleanup" plus guid identification as the cleanup client, so both resolve
        /// to one client topic.
        /// </summary>
        public AlySPInternal_CleanupCtrl(Guid cleanupGuid) : base(CreateTopic("Cleanup", cleanupGuid.ToString()))
        {
            CleanupGuid = cleanupGuid;
        }

        public Guid CleanupGuid { get; }

        #region Initialisation

        public override int AddEndpointNotifications()
        {
            base.AddEndpointNotifications();
            // Added on top of the base subscription to the message topics. The "+" matches exactly
            // one topic level, which is where the cleanup key sits.
            string[] topics = new string[]
            {
                this.CreateClientTopic("/Desc"),
                CreateClientTopic("/Services/Cleanup", "+", "/Desc")
            };
            return this.AddNotification(topics);
        }

        protected override void OnBytesReceived(string notification, byte[] data)
        {
            base.OnBytesReceived(notification, data);
            // Exact match for the client's own description. The return keeps the message from also
            // being tested against the cleanup prefix.
            if (notification == this.CreateClientTopic("/Desc"))
            {
                this.OnDataReceived(notification, AlySPSlaveDataEventArgs.SlaveDataType.ReceivedCleanupSlaveDesc, data);
                return;
            }

            // Prefix test: any topic under "/Services/Cleanup", whatever the key segment, counts
            // as a cleanup description.
            if (notification.StartsWith(CreateClientTopic("/Services/Cleanup")))
            {
                this.OnDataReceived(notification, AlySPSlaveDataEventArgs.SlaveDataType.ReceivedCleanupDesc, data);
            }
        }
        #endregion

        #region Sender

        /// <summary>
        /// Commands use the two-argument SendData, so unlike the descriptions further down they are
        /// not sent retained.
        /// </summary>
        public int SendConfigureCleanupCmd(byte[] cmd)
        {
            return SendData(this.CreateClientTopic("/Services/Configure/Cmd"), cmd);
        }
        public int SendStartCleanupCmd(byte[] cmd)
        {
            return SendData(this.CreateClientTopic("/Services/Start/Cmd"), cmd);
        }
        public int SendStopCleanupCmd(byte[] cmd)
        {
            return SendData(this.CreateClientTopic("/Services/Stop/Cmd"), cmd);
        }
        public int SendDeleteCleanupCmd(byte[] cmd)
        {
            return SendData(this.CreateClientTopic("/Services/Delete/Cmd"), cmd);
        }
        public int SendUpdateCleanupCmd(byte[] cmd)
        {
            return SendData(this.CreateClientTopic("/Services/Update/Cmd"), cmd);
        }
        public int SendPublishAckCmd(byte[] cmd)
        {
            return SendData(this.CreateClientTopic("/Services/PublishAck/Cmd"), cmd);
        }
        /// <summary>
        /// Sent retained, on the topic the cleanup client maps to CleanupActiveRecords.
        /// </summary>
        public int SendActiveRecordsDescription(byte[] desc)
        {
            return SendData(this.CreateClientTopic("/Services/ActiveRecords/Desc"), desc, true);
        }
        /// <summary>
        /// Sent retained, on the topic the cleanup client maps to CleanupAvailableRecordings.
        /// </summary>
        public int SendAvailableRecordingsDescription(byte[] desc)
        {
            return SendData(this.CreateClientTopic("/Services/AvailableRecordings/Desc"), desc, true);
        }

        /// <summary>
        /// Retained on the client's own "/Desc", in place of the description a dead client left behind.
        /// </summary>
        public int SendSlaveInstanceDescription(byte[] desc)
        {
            return SendData(this.CreateClientTopic("/Desc"), desc, true);
        }

        #endregion

    }
}
