/*
 * Extends the instance server with its own client flags, a last-will payload that reports this
 * provider offline, and one call that subscribes every command topic under the provider's base
 * topic. The base topic is built from MainTopic, a fixed segment and ProviderGuid, so both must be
 * set before AddStorageProviderServiceNotification2 is called.
 */
using System;

using TwinCAT.IoT;
using TwinCAT.IoT.Communication.Server;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.Publisher;
using TwinCAT.IoT.Communication.Subscriber;
using TwinCAT.IoT.Communication.PayLoad;

namespace TwinCAT.Analytics.StorageProvider
{
    internal class TcIoTAlySPInstanceServerEx : TcIoTAlySPInstanceServer
    {
        /// <summary>
        /// Replaces the base default through DefaultFlags: send on connect and unsubscribe on
        /// disconnect.
        /// </summary>
        public const IotClientFlags DEFAULT_FLAGS2 = IotClientFlags.SendOnConnect | IotClientFlags.UnSubscribeOnDisconnect;
        /// <summary>
        /// Suffixes relative to the provider base topic; each one is used exactly once in
        /// AddStorageProviderServiceNotification2.
        /// </summary>
        private string Service_RecordDataCmd = "/Services/RecordData/Cmd";
        private string Service_GetHistoricalData = "/Services/GetHistoricalData/Cmd";
        private string Service_SetGetHistoricalDataStateCmd = "/Services/SetGetHistoricalDataState/Cmd";
        private string Service_ConfigurationCmd = "/Services/Configuration/Cmd";
        private string Service_ResetCmd = "/Services/Reset/Cmd";
        private string Service_CancelCmd = "/Services/Cancel/Cmd";
        private string Service_MessagesCmd = "/Services/Messages/Cmd";
        private string Service_InfoCmd = "/Services/Info/Cmd";
        private string Service_DeleteCmd = "/Services/Delete/Cmd";
        private string Service_LoggerCmd = "/Services/Logger/Cmd";
        private string Service_ReadStreamRecordsCmd = "/Services/ReadStreamRecords/Cmd";
        private string Service_ReadHistoricalStreamsCmd = "/Services/ReadHistoricalStreams/Cmd";
        private string Service_ReloadHistStreamsCmd = "/Services/ReloadHistoricalStreams/Cmd";

        public override IotClientFlags DefaultFlags
        {
            get { return DEFAULT_FLAGS2; }
        }

        protected override string GetLastWillMessage()
        {
            // JSON with online set to false and the provider's Guid in info.providerGuid, filled
            // in at call time so that a Guid set after construction is the one used.
            string lastWill = "{\r\n\t\"online\": false,\r\n\t\"info\":\r\n\t{\r\n\t\t\"providerGuid\": \"#SPGUID#\"\r\n\t}\r\n}";
            return lastWill.Replace("#SPGUID#", this.ProviderGuid.ToString());
        }

        /// <summary>
        /// Appends all thirteen command suffixes to the base topic and registers them in a single
        /// AddNotification call, whose result is returned unchanged; Connect does not check it.
        /// </summary>
        public int AddStorageProviderServiceNotification2()
        {
            string BaseTopic = this.CreateTopic(this.MainTopic, "TcAnalyticsStorageProvider", this.ProviderGuid.ToString());
            string[] topics = new string[] {
                    this.CreateTopic(BaseTopic, this.Service_RecordDataCmd),
                    this.CreateTopic(BaseTopic, this.Service_GetHistoricalData),
                    this.CreateTopic(BaseTopic, this.Service_ConfigurationCmd),
                    this.CreateTopic(BaseTopic, this.Service_ResetCmd),
                    this.CreateTopic(BaseTopic, this.Service_MessagesCmd),
                    this.CreateTopic(BaseTopic, this.Service_InfoCmd),
                    this.CreateTopic(BaseTopic, this.Service_DeleteCmd),
                    this.CreateTopic(BaseTopic, this.Service_CancelCmd),
                    this.CreateTopic(BaseTopic, this.Service_LoggerCmd),
                    this.CreateTopic(BaseTopic, this.Service_ReadHistoricalStreamsCmd),
                    this.CreateTopic(BaseTopic, this.Service_ReadStreamRecordsCmd),
                    this.CreateTopic(BaseTopic, this.Service_SetGetHistoricalDataStateCmd),
                    this.CreateTopic(BaseTopic, this.Service_ReloadHistStreamsCmd)
                };
            return this.AddNotification(topics);
        }
    }
}
