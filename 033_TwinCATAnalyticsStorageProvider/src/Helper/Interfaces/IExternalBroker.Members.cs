using TwinCAT.Analytics.StorageProvider.Settings;

namespace TwinCAT.Analytics.StorageProvider.Helper.Interfaces
{
    // The broker settings that ConnSettings and BrokerGuid are read from (001 ExternalBroker sets them).
    public partial interface IExternalBroker
    {
        ASPMqttConnectionSettings MqttBrokerSettings { get; }
    }
}
