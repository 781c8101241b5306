using System;
using System.IO;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT.MQTT;
using Xunit;

namespace TF3520.Tests.Core
{
    public class SettingsTests
    {
        [Fact]
        public void StorageSettingsSavedAreReadBackByTheFactoryFromTheStorePlugin()
        {
            Assert.StartsWith(AspTestEnvironment.DataDir, ASPDefinitions.sConfigFolderPath);
            var legacy = new StorageSetting_V2 { StoreType = eStoreType.AnalyticsFile, StorageConnString = "/data/aly", MaxDuration = 77, MaxWriteLen = 4242 };

            // as the ASPConfigSettings_V2 migration does: the AlyFile plug-in builds the settings, Save writes them
            SlaveSettings_WithType created = SlaveSettings.CreateTypespecificSlaveSettings_ByNonSpecificSettings(legacy);
            Assert.NotNull(created);
            Assert.True(created.Save());
            Assert.True(File.Exists(Path.Combine(SlaveSettings.StorageFolderPath, created.StorageInfos.StorageGUID.ToString())));

            // as the slave does: the factory finds the settings class by the saved store type
            SlaveSettings_WithType read = SlaveSettings.CreateTypespecificSlaveSettings_ReadFromFile(created.StorageInfos.StorageGUID);
            Assert.NotNull(read);
            Assert.Equal(created.GetType(), read.GetType());
            Assert.Equal(created.StorageInfos.StorageGUID, read.StorageInfos.StorageGUID);
            Assert.Equal(created.StorageInfos.StorageName, read.StorageInfos.StorageName);
            Assert.Equal(eStoreType.AnalyticsFile, read.StorageInfos.DataStorageType);
            Assert.Equal(4242, read.MaxWriteLen);
            Assert.Equal("/data/aly", read.IdentificationString);
            var info = read.GetStorageSpecificInfo().ToDictionary();
            Assert.Equal(77L, Convert.ToInt64(info["MaxDuration"]));

            // the shared part alone, as the service reads a storage it does not know the type of
            var raw = new SlaveSettings(created.StorageInfos.StorageGUID.ToString());
            Assert.Equal(eStoreType.AnalyticsFile, raw.StorageInfos.DataStorageType);

            // the XML the slave is handed in turns back into the same settings
            var fromXml = SlaveSettings.CreateTypespecificSlaveSettings_Xml(eStoreType.AnalyticsFile, read.GetSettingsXML());
            Assert.Equal(read.IdentificationString, fromXml.IdentificationString);
            Assert.Equal(read.StorageInfos.StorageGUID, fromXml.StorageInfos.StorageGUID);
        }

        [Fact]
        public void StorageOfAnUnknownTypeIsNotCreated()
        {
            Assert.Null(SlaveSettings.CreateTypespecificSlaveSettings_ByNonSpecificSettings(new StorageSetting_V2 { StoreType = eStoreType.empty }));
            Assert.Null(SlaveSettings.CreateTypespecificSlaveSettings_ReadFromFile(Guid.NewGuid()));
        }

        [Fact]
        public void BrokerSavedIsReadBackByReadBroker()
        {
            var conn = new ConnectionSettings { Broker = "127.0.0.1", BrokerPort = 4711, UserID = "user1", Password = "secret" };
            var broker = new ASPMqttConnectionSettings("test broker", conn);
            Assert.True(broker.Save());

            ASPMqttConnectionSettings read = ASPMqttConnectionSettings.ReadBroker().Single(b => b.BrokerGuid == broker.BrokerGuid);
            Assert.Equal("127.0.0.1", read.Broker);
            Assert.Equal(4711, read.BrokerPort);
            Assert.Equal("user1", read.UserID);
            Assert.Equal("secret", read.Password);
            Assert.Equal("test broker", read.Alias);

            // the settings string the master hands to a slave process
            broker.Write(out string xml);
            Assert.Equal("secret", ASPMqttConnectionSettings.FromString(xml).Password);
            // a broker read by its Guid, a non-zero buffer size replacing the saved one
            var byGuid = new ASPMqttConnectionSettings(broker.BrokerGuid.ToString(), 0, 0, 65536);
            Assert.Equal(4711, byGuid.BrokerPort);
            Assert.Equal(65536, byGuid.TcpBufferSize);
        }
    }

    /// <summary>Writes the provider settings file, so it runs apart from the console client tests that read it.</summary>
    [Collection(Service.ServiceCollection.Collection)]
    public class SettingsMigrationTests
    {
        [Fact]
        public void MigratedProviderSettingsAreSavedAndReadBack()
        {
            var old = new ASPConfigSettings { StorageSettings = null };
            Guid broker = Guid.NewGuid();
            var migrated = new ASPConfigSettings_V2(old, broker);
            Assert.True(migrated.Save());

            var read = new ASPConfigSettings_V2();
            Assert.True(read.Read());
            Assert.Equal((old.ProviderSettings.ProviderGuid, broker), (read.ProviderSettings.ProviderGuid, read.MQTTBrokerGuid));
            File.Delete(Path.Combine(ASPDefinitions.sConfigFolderPath, ASPConfigSettings_V2.ConfigFileName));
        }
    }
}
