using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Settings;

namespace TwinCAT.Analytics.StorageProvider.StorageHandler.Helper
{
    // The two values IExternalBroker reads (set by the constructor).
    public partial class ExternalBroker
    {
        public ASPMqttConnectionSettings MqttBrokerSettings { get; }

        public List<string> ReachableTopics { get; }
    }
}
