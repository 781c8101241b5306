/*
 * Keeps MQTT logger modules from sharing an endpoint. A process-wide map links each endpoint key,
 * built from module name, host, port and topic, to the Id of the logger that claimed it.
 * ValidateUniqueEndpoint claims a key and UnregisterEndpoint releases it.
 */
using System.Collections.Concurrent;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal class MqttLoggerModule : LoggerModule
    {
        private string _RegisteredEndpointKey;

        private static readonly ConcurrentDictionary<string, uint> ACTIVE_MQTT_ENDPOINTS = new ConcurrentDictionary<string, uint>();

        internal MqttLoggerModule(Environment env, IModuleInfo moduleInfo, uint taskId, byte[] initData)
            : base(env, moduleInfo, taskId, initData)
        {
        }

        private string GetMqttEndpointKey()
        {
            string host = this.ReadParameterValueOf("Host");
            // A null port becomes 1883, so host broker and topic data yield the module name
            // followed by @broker:1883/data. An empty port string is kept as it is.
            string port = this.ReadParameterValueOf("TcpPort") ?? "1883";
            string topic = this.ReadParameterValueOf("Topic");

            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(topic))
            {
                return null;
            }

            return $"{this.ModuleInfo.Name}@{host}:{port}/{topic}";
        }

        protected override void ValidateUniqueEndpoint()
        {
            string endpointKey = this.GetMqttEndpointKey();

            // Unregister from old endpoint key before re-registering
            this.UnregisterEndpoint();

            // Without a host or topic, no key is checked and none is registered.
            if (endpointKey == null)
            {
                return;
            }

            // A disabled module releases its key and claims none.
            if (!this.Enabled)
            {
                return;
            }

            // A failed add is an error only when a different Id holds the key; the same Id
            // claiming the key again keeps it.
            if (!ACTIVE_MQTT_ENDPOINTS.TryAdd(endpointKey, this.Id))
            {
                if (ACTIVE_MQTT_ENDPOINTS.TryGetValue(endpointKey, out uint existingLoggerId) && existingLoggerId != this.Id)
                {
                    throw new EngineException(
                        $"Logger '{this.Name}' (Id: 0x{this.Id:X}) cannot publish to MQTT endpoint '{endpointKey}' " +
                        $"because another logger (Id: 0x{existingLoggerId:X}) is already using it."
                    );
                }
            }

            this._RegisteredEndpointKey = endpointKey;
        }

        protected override void UnregisterEndpoint()
        {
            if (this._RegisteredEndpointKey != null)
            {
                // Removes the key whatever Id the map holds for it.
                ACTIVE_MQTT_ENDPOINTS.TryRemove(this._RegisteredEndpointKey, out _);
                this._RegisteredEndpointKey = null;
            }
        }
    }
}
