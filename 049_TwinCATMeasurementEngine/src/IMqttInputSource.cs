/*
 * A source whose MQTT settings are replaced by passing a new Mqtt config.
 */
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    public interface IMqttInputSource : ISource_Base
    {
        void UpdateMqttConfig(Mqtt config);
    }
}
