/*
 * Receiving side of a cleanup pair: it subscribes to eight command and description topics under
 * its own client topic and turns each message into a service event of a matching cleanup type. It
 * also publishes its own description and per-cleanup descriptions for a controller to pick up. A
 * client and an AlySPInternal_CleanupCtrl built with the same Guid get the same client topic. The
 * commands that controller sends therefore arrive in this client's dispatch.
 */
using System;

using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Helper;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Descriptions;
using TwinCAT.IoT.Communication.Client;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Clients
{
    public class AlySPInternal_CleanupClient : AlySPInternal_ReceiverEndpoint
    {
        /// <summary>
        /// The identification is built from "Cleanup" and the guid text, exactly as
        /// AlySPInternal_CleanupCtrl builds its own. That shared identification is what pairs the
        /// two endpoints.
        /// </summary>
        public AlySPInternal_CleanupClient(Guid cleanupClientGuid) : base(CreateTopic("Cleanup", cleanupClientGuid.ToString()))
        {
            CleanupClientGuid = cleanupClientGuid;
        }

        public Guid CleanupClientGuid { get; }

        #region Initialisation

        public override int AddEndpointNotifications()
        {
            // Keeps the base endpoint's subscriptions and adds the eight cleanup topics. Only the
            // result of the second AddNotification is returned; the base call's result is not
            // used.
            base.AddEndpointNotifications();
            string[] topics = new string[]
            {
                this.CreateClientTopic("/Services/Configure/Cmd"),
                this.CreateClientTopic("/Services/Start/Cmd"),
                this.CreateClientTopic("/Services/Stop/Cmd"),
                this.CreateClientTopic("/Services/Delete/Cmd"),
                this.CreateClientTopic("/Services/Update/Cmd"),
                this.CreateClientTopic("/Services/PublishAck/Cmd"),
                this.CreateClientTopic("/Services/ActiveRecords/Desc"),
                this.CreateClientTopic("/Services/AvailableRecordings/Desc")
            };
            return this.AddNotification(topics);
        }

        /// <summary>
        /// The base handler runs first. The topic is then compared for exact equality against each
        /// cleanup topic, rebuilt on every comparison. For example, a message on the client topic
        /// plus "/Services/Stop/Cmd" is raised as CleanupStop, and a topic matching none of the
        /// eight gets nothing beyond the base handling.
        /// </summary>
        protected override void OnBytesReceived(string notification, byte[] data)
        {
            base.OnBytesReceived(notification, data);

            if (notification == CreateClientTopic("/Services/Configure/Cmd"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.CleanupConfigure, data);
            }
            else if (notification == CreateClientTopic("/Services/Start/Cmd"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.CleanupStart, data);
            }
            else if (notification == CreateClientTopic("/Services/Stop/Cmd"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.CleanupStop, data);
            }
            else if (notification == CreateClientTopic("/Services/Delete/Cmd"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.CleanupDelete, data);
            }
            else if (notification == CreateClientTopic("/Services/Update/Cmd"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.CleanupUpdate, data);
            }
            else if (notification == CreateClientTopic("/Services/PublishAck/Cmd"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.CleanupPublishAck, data);
            }
            else if (notification == CreateClientTopic("/Services/ActiveRecords/Desc"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.CleanupActiveRecords, data);
            }
            else if (notification == CreateClientTopic("/Services/AvailableRecordings/Desc"))
            {
                OnServiceReceived(notification, AlySPStorageSlaveServiceEventArgs.ServiceType.CleanupAvailableRecordings, data);
            }
        }

        #endregion

        #region Sender

        public int SendSlaveInstanceDescription(byte[] desc)
        {
            // Published with the retain flag set, on the same "/Desc" topic that the paired
            // controller subscribes to and reports as ReceivedCleanupSlaveDesc.
            return SendData(this.CreateClientTopic("/Desc"), desc, true);
        }
        public int SendSlaveInstanceDescription(AlysSPSlave_InternalDesc desc)
        {
            return SendSlaveInstanceDescription(desc.RawData);
        }

        public int SendCleanupDescription(Guid cleanupKey, byte[] desc)
        {
            // The cleanup key becomes its own topic segment between "/Services/Cleanup" and
            // "/Desc". The controller subscribes to this pattern with "+" in the key position, so
            // a description for any key reaches it as ReceivedCleanupDesc.
            return SendData(this.CreateClientTopic("/Services/Cleanup", cleanupKey.ToString(), "/Desc"), desc, true);
        }
        public int SendCleanupDescription(Guid cleanupKey, AlySPCleanup_InternalDesc desc)
        {
            return SendCleanupDescription(cleanupKey, desc.RawData);
        }
        #endregion

    }
}
