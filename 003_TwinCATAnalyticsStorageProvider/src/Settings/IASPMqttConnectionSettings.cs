using System;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Settings
{
    /// <summary>
    /// MQTT connection settings of one broker the ASP uses, identified by its BrokerGuid.
    /// </summary>
    public interface IASPMqttConnectionSettings : IMqttConnectionSettings, IASPCommunicationSettings
    {
        /// <summary>
        /// Identifies the broker; its settings file carries this Guid as name.
        /// </summary>
        Guid BrokerGuid { get; }

        /// <summary>
        /// Writes the settings as XML text, the form FromString reads.
        /// </summary>
        void Write(out string xmlText);
    }
}
