using MQTTnet;
using MQTTnet.Diagnostics;

namespace TwinCAT.IoT.MQTT
{
    interface IMqttFactory
    {
        MQTTnet.Client.IMqttClient CreateMqttClient(IMqttNetLogger logger = null);
    }
    class MqttFactoryImpl : IMqttFactory
    {
        private readonly MqttFactory _MqttFactory;

        public MqttFactoryImpl(IMqttNetLogger logger =null)
        {
            // Without a logger the factory uses the library default logger.
            _MqttFactory = (logger == null) ? new MqttFactory() : new MqttFactory(logger);
        }

        public MQTTnet.Client.IMqttClient CreateMqttClient(IMqttNetLogger logger = null)
        {
            // A per-call logger overrides the factory logger for that client only.
            return (logger == null) ? _MqttFactory.CreateMqttClient() : _MqttFactory.CreateMqttClient(logger);
        }
    }
}
