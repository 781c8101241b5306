/*
 * Event arguments for a live MQTT input source: the broker configuration, its GUID and connection
 * settings, and a binary stream client, each null or empty until assigned.
 */
using System;
using System.Runtime.InteropServices;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Analytics.StorageProvider.Payload;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.Measurement.Engine;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    class GetLiveInputSourceConfigEventArgs : EventArgs
    {
        public Mqtt BrokerConfig { get; set; }
        public Guid BrokerGuid { get; set; }
        public ASPMqttConnectionSettings BrokerSettings { get; set; }
        /// <summary>
        /// The same client type that MqttLiveClientDifference wraps and that the sample receiver
        /// listens on.
        /// </summary>
        public TcIoTBinaryStreamClient Client { get; set; }
    }
}
