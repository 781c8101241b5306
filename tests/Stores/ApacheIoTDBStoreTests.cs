using IoTDBStandIn;
using TF3520.Tests.Mqtt;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Storage;
using Xunit;

namespace TF3520.Tests.Stores
{
    /// <summary>The IoTDB store (021) on the IoTDB server stand-in, created through DataStore.CreateStorage.</summary>
    public class ApacheIoTDBStoreTests
    {
        static DataStore Create(int port, string user)
        {
            var settings = StoreJobs.Settings("ApacheIoTDB", "ApacheIoTDBStorageSettings", "127.0.0.1", port, user, "pw", 4);
            settings.StorageInfos.StorageGUID = Guid.NewGuid();
            return StoreJobs.Create(eStoreType.Apache_IoTDB, settings);
        }

        [Fact]
        public async Task RecordIsWrittenBrowsedReadBackAndDeleted_AndTheChecksPass()
        {
            int port = MqttBroker.FreePort();
            using var server = new IoTDBStandInServer("127.0.0.1", port, "admin", "pw");
            await StoreJobs.WriteBrowseReadDelete(Create(port, "admin"));
            await StoreJobs.Checks(Create(port, "admin"));
        }

        [Fact]
        public void NoServerOrWrongUserEndsInTheFailedStatus()
        {
            int port = MqttBroker.FreePort();
            using var server = new IoTDBStandInServer("127.0.0.1", port, "admin", "pw");
            foreach (var (p, user) in new[] { (MqttBroker.FreePort(), "admin"), (port, "guest") })
                Assert.Contains(StoreJobs.ConnectFails(Create(p, user)), m => m.Status == DataStoreCheckStatus.Failed);
        }
    }
}
