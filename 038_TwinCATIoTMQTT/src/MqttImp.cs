/*
 * Wraps MQTTnet's client factory behind a small interface, so clients can be created with an
 * optional logger set once for the whole factory or passed per client.
 */
using MQTTnet;
using MQTTnet.Diagnostics.Logger;

namespace TwinCAT.IoT.MQTT
{
    interface IMqttFactory
    {
        MQTTnet.IMqttClient CreateMqttClient(IMqttNetLogger logger = null);
    }
    class MqttFactoryImpl : IMqttFactory
    {
        private readonly MqttClientFactory _MqttFactory;

        public MqttFactoryImpl(IMqttNetLogger logger =null)
        {
            // A null logger selects the parameterless constructor.
            _MqttFactory = (logger == null) ? new MqttClientFactory() : new MqttClientFactory(logger);
        }

        public MQTTnet.IMqttClient CreateMqttClient(IMqttNetLogger logger = null)
        {
            return (logger == null) ? _MqttFactory.CreateMqttClient() : _MqttFactory.CreateMqttClient(logger);
        }
    }
}
