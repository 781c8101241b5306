/*
 * Pairs an MQTT broker's connection settings with the list of topics reachable through it, storing
 * both exactly as the caller passes them.
 */
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.Settings;

namespace TwinCAT.Analytics.StorageProvider.StorageHandler.Helper
{
    public partial class ExternalBroker : IExternalBroker
    {
		public ExternalBroker(ASPMqttConnectionSettings mqttBrokerSettings, List<string> reachableTopics)
		{
			MqttBrokerSettings = mqttBrokerSettings;
			ReachableTopics = reachableTopics;
        }
    }
}
