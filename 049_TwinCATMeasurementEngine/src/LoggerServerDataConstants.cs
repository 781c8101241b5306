/*
 * Module info for logger modules and the configuration of an MQTT logger. LoggerBaseModuleInfo
 * takes a name and a list of key/value properties, stores every pair in a property collection, and
 * maps a few known keys onto display name, description, visibility and icons. LoggerConfig_MQTT
 * adds MQTT settings to the base logger configuration and treats two configs as the same target
 * when broker host, port and topic agree.
 */
using System;
using System.Collections.Generic;
using Privalix.TwinCAT.TypeSystem;
using TwinCAT.Measurement.Engine.Config.Helper;
using TwinCAT.Measurement.Engine.Definition;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    public class LoggerBaseModuleInfo : CustomModuleInfo
    {
        public LoggerBaseModuleInfo(string name, List<KeyValuePair<string, string>> props = null)
        {
            this._Name = name;
            this._Guid = ServerClientReflector.Instance.GenerateGuidFromString(name);
            // The collection is created before SetProperties runs, because that method adds every
            // pair through Properties.
            this._Properties = new TcTypeSystemProvider().CreatePropertyCollection();
            this.SetProperties(props);
        }

        /// <summary>
        /// Built from the class factory help string, the text _Alg_ and the display name with
        /// special characters removed. With no display name, nothing follows _Alg_.
        /// </summary>
        public override string HelpString => Constants.ClassFactory.GetHelpString(base.ClassFactory) + "_Alg_" + base.DisplayName?.RemoveSpecialCharacters();

        protected override void SetProperties(List<KeyValuePair<string, string>> props)
        {
            if (props == null)
            {
                return;
            }

            // Each pair is stored whether or not its key is recognised. For a repeated key, the
            // later value wins for the mapped fields.
            foreach (KeyValuePair<string, string> keyValuePair in props)
            {
                string key = keyValuePair.Key;
                string value = keyValuePair.Value;
                this.Properties.CreateItem(key, value, null);
                string text = key;
                if (text != null)
                {
                    switch (text)
                    {
                        case "Usage":
                            // Any value other than exactly Show, including an empty one, hides the
                            // module.
                            this._IsHidden = value != "Show";
                            break;
                        case "DisplayName":
                            this._DisplayName = value;
                            break;
                        case "Description":
                            this._Description = value;
                            break;
                        case "WBC_Icon16":
                            this.SetIcon(value);
                            break;
                        case "WBC_Icon256":
                            this.SetImage(value);
                            break;
                    }
                }
            }
        }
    }
    public class LoggerConfig_MQTT : LoggerConfig_Base
    {
        /// <summary>
        /// This default of 1000 applies under both constructors unless it is changed afterwards.
        /// </summary>
        public uint StatusInterval { get; set; } = 1000;

        /// <summary>
        /// Only FormatVersion is set here; MqttConfig and the other MQTT fields keep their type
        /// defaults until assigned.
        /// </summary>
        public LoggerConfig_MQTT(string loggerName, uint taskId, uint flags, uint timeout, uint type, IEnumerable<Symbol> symbols, Server.Client.PayloadCollection<Property> properties, int loggerNumber = 0)
        : base(loggerName, taskId, flags, timeout, type, symbols, properties, loggerNumber)
        {
            FormatVersion = new System.Version(1, 1);
        }

        /// <summary>
        /// Sets the defaults for a new MQTT logger: an empty Mqtt target, Flags 1 and 100 samples
        /// per buffer.
        /// </summary>
        public LoggerConfig_MQTT(string loggerName, uint taskId)
        : base(loggerName, taskId)
        {
            this.FormatVersion = new System.Version(1, 1);
            this.MqttConfig = new Mqtt();
            this.Flags = 1;
            this.MqttFlags = 0;
            this.Backoff = 0;
            this.MqttClientOid = 0;
            this.SamplesPerBuffer = 100;
            this.CompressionWidth = 0;
            this.ExternalTimeType = 0;
            this.Timeout = 100000;
        }

        public uint MqttFlags { get; set; }

        public uint Backoff { get; set; }

        public Mqtt MqttConfig { get; set; }

        public uint MqttClientOid { get; set; }

        public uint SamplesPerBuffer { get; set; }

        public uint CompressionWidth { get; set; }

        public uint ExternalTimeType { get; set; }

        public string StreamDescription { get; set; }

        public System.Version FormatVersion { get; set; }

        /// <summary>
        /// Another config matches only if it is also an MQTT config with the same host, TCP port
        /// and topic.
        /// </summary>
        protected override bool _EqualTarget(LoggerConfig_Base config)
        {
            if (config is LoggerConfig_MQTT loggerConfig_MQTT)
            {
                return EqualMqttTarget(loggerConfig_MQTT.MqttConfig);
            }

            return false;
        }

        private bool EqualMqttTarget(Mqtt mqtt)
        {
            if (MqttConfig.Host == mqtt.Host && MqttConfig.TcpPort == mqtt.TcpPort)
            {
                return MqttConfig.Topic == mqtt.Topic;
            }

            return false;
        }
    }
}
