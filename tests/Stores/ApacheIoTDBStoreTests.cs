using Apache.IoTDB;
using TF3520.Tests.Mqtt;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Storage;
using Xunit;

namespace TF3520.Tests.Stores
{
    /// <summary>The IoTDB store (021) on the IoTDB client stand-in, created through DataStore.CreateStorage.</summary>
    public class ApacheIoTDBStoreTests
    {
        static DataStore Connect(int port, string user, List<DataStoreStatusMessageEventArgs> messages)
        {
            var settings = ServerStoreJobs.Settings("ApacheIoTDB", "ApacheIoTDBStorageSettings", "127.0.0.1", port, user, "pw", 4);
            settings.StorageInfos.StorageGUID = Guid.NewGuid();
            return ServerStoreJobs.Connect(eStoreType.Apache_IoTDB, settings, messages);
        }

        [Fact]
        public async Task RecordIsWrittenBrowsedReadBackAndDeleted_AndTheChecksPass()
        {
            int port = MqttBroker.FreePort();
            using var server = new IoTDBStandInServer("127.0.0.1", port, "admin", "pw");
            DataStore store = Connect(port, "admin", new List<DataStoreStatusMessageEventArgs>());
            try
            {
                Assert.Equal(eStorageStatus.Connected, store.StorageStatus);
                await ServerStoreJobs.RecordBrowseReadDelete(store);
                await ServerStoreJobs.Checks(store);
            }
            finally { store.Disconnect(); }
        }

        [Fact]
        public void NoServerOrWrongUserEndsInTheFailedStatus()
        {
            int port = MqttBroker.FreePort();
            using var server = new IoTDBStandInServer("127.0.0.1", port, "admin", "pw");
            foreach (var (p, user) in new[] { (MqttBroker.FreePort(), "admin"), (port, "guest") })
            {
                var messages = new List<DataStoreStatusMessageEventArgs>();
                DataStore store = Connect(p, user, messages);
                try
                {
                    Assert.Equal(eStorageStatus.WaitingForConnection, store.StorageStatus);
                    lock (messages)
                        Assert.Contains(messages, m => m.Status == DataStoreCheckStatus.Failed);
                }
                finally { store.Disconnect(); }
            }
        }
    }
}
