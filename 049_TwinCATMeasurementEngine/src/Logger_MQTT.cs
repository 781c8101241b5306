/*
 * Pairs an engine-side MQTT logger with the content object that creates it on the runtime.
 * Logger_MQTT holds the config, picks a default name and forwards symbol refreshes.
 * MOC_Logger_MQTT turns the same config into an MqttLogger payload and sends a
 * CreateMqttLoggerIndication through the runtime client. Both hold one LoggerConfig_MQTT instance,
 * so a change made through one is seen by the other.
 */
using System.Collections.Generic;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal class Logger_MQTT : Logger_Base<MOC_Logger_MQTT>, ILogger_MQTT, ILoggerBase, ISink, IEngineObject, IEngineMember
    {
        internal Logger_MQTT(Environment env, LoggerConfig_MQTT config)
            : base(env, config)
        {
            if (string.IsNullOrEmpty(this.Name))
            {
                // An empty name is replaced by one built from the broker; for example, host broker
                // and port 1883 give Logger_MQTT_broker(1883).
                this.Name = $"Logger_MQTT_{this.Config.MqttConfig.Host}({this.Config.MqttConfig.TcpPort})";
            }
        }

        /// <summary>
        /// Yields null if the base config is not a LoggerConfig_MQTT.
        /// </summary>
        public new LoggerConfig_MQTT Config => base.Config as LoggerConfig_MQTT;

        private protected override MOC_Logger_MQTT CreateMOC()
        {
            return new MOC_Logger_MQTT(this.Config);
        }

        private protected override void RefreshSymbols(TwinCAT.Measurement.Engine.Environment env)
        {
            base.MOC.RefreshSymbols(env, this.Config.Symbols);
        }
    }
    internal class MOC_Logger_MQTT : MeasurementObjectContent<MqttLogger>
    {

        internal MOC_Logger_MQTT(LoggerConfig_MQTT config)
            : base(0u)
        {
            this.Config = config;
            this.Title = $"MqttLogger_{this.Config.MqttConfig.Host}({this.Config.MqttConfig.TcpPort})";
        }

        internal LoggerConfig_MQTT Config { get; private set; }

        private protected override MqttLogger BuildCreationPayload(TwinCAT.Measurement.Engine.Environment env)
        {
            // Symbols are copied into a new collection, which stays empty when the config has
            // none.
            PayloadCollection<Symbol> collection = new PayloadCollection<Symbol>();
            if (this.Config.Symbols != null)
            {
                foreach (Symbol symbol in this.Config.Symbols)
                {
                    collection.Add(symbol);
                }
            }
            MqttLogger mqttLogger = new MqttLogger();
            mqttLogger.Flags = this.Config.Flags;
            mqttLogger.Timeout = this.Config.Timeout;
            mqttLogger.Type = this.Config.Type;
            mqttLogger.Symbols = collection;
            mqttLogger.Properties = this.Config.Properties;
            mqttLogger.MqttFlags = this.Config.MqttFlags;
            mqttLogger.Backoff = this.Config.Backoff;
            mqttLogger.MqttConfig = this.Config.MqttConfig;
            mqttLogger.MqttClientOid = this.Config.MqttClientOid;
            mqttLogger.SamplesPerBuffer = this.Config.SamplesPerBuffer;
            mqttLogger.CompressionWidth = this.Config.CompressionWidth;
            mqttLogger.ExternalTimeType = this.Config.ExternalTimeType;
            mqttLogger.StreamDescription = this.Config.StreamDescription;
            mqttLogger.StatusInterval = this.Config.StatusInterval;
            // Major and minor are cast to byte and the third part is 0, so version 1.1 becomes
            // AdsVersion 1.1.0.
            mqttLogger.FormatVersion = new AdsVersion((byte)this.Config.FormatVersion.Major, (byte)this.Config.FormatVersion.Minor, 0);
            return mqttLogger;
        }

        private protected override ObjectCreateResponse Instanciate(TwinCAT.Measurement.Engine.Environment env, ObjectState initialState)
        {
            // The indication is built from the payload held in CreationPayload and named with
            // Title, and the runtime client's response is returned.
            CreateMqttLoggerIndication indication = new CreateMqttLoggerIndication(this.CreationPayload);
            indication.TaskId = this.Config.TaskId;
            indication.Name = this.Title;
            indication.ObjectState = initialState.ToClientState();
            return env.RuntimeClient.CreateMqttLogger(indication);
        }

        internal void RefreshSymbols(TwinCAT.Measurement.Engine.Environment env, List<Symbol> symbols)
        {
            // The new symbol list is stored before UpdateConfig so that the update works from it.
            this.Config.Symbols = symbols;
            base.UpdateConfig(env);
        }
    }
}
