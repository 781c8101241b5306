using System;
using System.Collections.Generic;

namespace TwinCAT.Analytics.StorageProvider.Settings
{
    /// <summary>
    /// description: A interface to describe settings to configure the Analytics Storage Provider
    /// </summary>
    public interface IASPConfigSettings
    {
        /// <summary>
        /// The storge guid which identifies the storage provider across all instances.
        /// </summary>
        Guid StorageGuid { get; set; }

        /// <summary>
        /// Groups the provider specific settings that go with this configuration.
        /// </summary>
        ProviderSetting ProviderSettings { get; set; }

        /// <summary>
        /// true if the storage provider shall be licensed.
        /// </summary>
        bool LicenseCheck { get; }

        /// <summary>
        /// true if the storage provider shall changed by an advanced user.
        /// to this mode we will change the abbility of our setting componenet
        /// </summary>
        bool AdvancedConfigurator { get; }

        /// <summary>
        /// References the MQTT broker by a guid
        /// </summary>
        Guid MQTTBrokerGuid { get; set; }

        /// <summary>
        /// Addional static settings... use cautiously.
        /// </summary>
        List<KeyValuePair<string, string>> AdditionalSettings { get; set; }
    }
}
