/*
 * Holds the state of one MQTT live stream check: the constructor supplies the client, source ID,
 * broker settings and cycle time, and BinaryStreamClientSampleReceiver fills Samples with the
 * receive and end times.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.Client;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.Helper
{
    public class MqttLiveClientDifference
    {
        public MqttLiveClientDifference(TcIoTBinaryStreamClient mqttClient, int sourceID, ASPMqttConnectionSettings brokerSettings, ulong configuredCycleTimeTcBase = 0)
        {
            MqttClient = mqttClient;
            SourceID = sourceID;
            BrokerSettings = brokerSettings;
            ConfiguredCycleTimeTcBase = configuredCycleTimeTcBase;
        }

        /// <summary>
        /// Stays 0 when the constructor gets no value.
        /// </summary>
        public ulong ConfiguredCycleTimeTcBase { get; set; }
        public TcIoTBinaryStreamClient MqttClient { get; set; }
        public ASPMqttConnectionSettings BrokerSettings { get; set; }
        public int SourceID { get; set; }
        /// <summary>
        /// The constructor does not set this.
        /// </summary>
        public TimeSpan TimeCapacity { get; set; }
        public SampleReceivedEventArgs Samples { get; set; }
    }
}
