/*
 * Bundles what is needed to set up a historical input source: the historical command, the stream,
 * storage and provider GUIDs, the slave source config, the MQTT settings and a client factory. It
 * does not derive from EventArgs.
 */
using System;
using System.Runtime.InteropServices;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.IoT.Definition;
using TwinCAT.Measurement.Engine;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    class GetHistoricalInputSourceConfigEventArgs
    {
        public TcIoTAlySPGetHistorical_Cmd Command { get; set; }
        public Guid StreamGuid { get; set; }
        public InputSourceConfig_StorageProviderSlave ASPSourceConfig { get; set; }
        public Guid StorageGuid { get; set; }
        /// <summary>
        /// SystemID and SystemIDAlias start as Guid.Empty and an empty string, while the other
        /// reference properties start null.
        /// </summary>
        public Guid SystemID { get; set; } = Guid.Empty;
        public long RecordingID { get; set; }
        public string SystemIDAlias { get; set; } = string.Empty;
        public string MainProviderTopic { get; set; }
        public Guid ProviderGuid { get; set; }
        public IMqttConnectionSettings MqttConnectionSettings { get; set; }
        public ITcIoTClientInstanceFactory ClientFactory { get; set; }
    }
}
