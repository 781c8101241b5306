using IoTDBStandIn;
using TF3520.Tests.Mqtt;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.IoT.Communication.PayLoad;
using Xunit;

namespace TF3520.Tests.Stores
{
    /// <summary>The IoTDB store (021) on the IoTDB server stand-in, created through DataStore.CreateStorage.</summary>
    public class ApacheIoTDBStoreTests
    {
        static DataStore Create(int port, string user)
        {
            var settings = StoreJobs.Settings("ApacheIoTDB", "ApacheIoTDBStorageSettings", "127.0.0.1", port, user, "pw", 4);
            // Each created store gets its own storage GUID, so two stores made in one test do not
            // share an identity.
            settings.StorageInfos.StorageGUID = Guid.NewGuid();
            return StoreJobs.Create(eStoreType.Apache_IoTDB, settings);
        }

        [Fact]
        public async Task RecordIsWrittenBrowsedReadBackAndDeleted_AndTheChecksPass()
        {
            // A free port per test lets tests run side by side, each with its own server.
            int port = MqttBroker.FreePort();
            using var server = new IoTDBStandInServer("127.0.0.1", port, "admin", "pw");
            await StoreJobs.WriteBrowseReadDelete(Create(port, "admin"));
            // The checks run on a newly created store, not on the one the write/read/delete job
            // used.
            await StoreJobs.Checks(Create(port, "admin"));
        }

        [Fact]
        public void NoServerOrWrongUserEndsInTheFailedStatus()
        {
            int port = MqttBroker.FreePort();
            using var server = new IoTDBStandInServer("127.0.0.1", port, "admin", "pw");
            // The first case is a second free port where nothing listens, the second is the
            // running server with a user it does not know. Both must end in Failed.
            foreach (var (p, user) in new[] { (MqttBroker.FreePort(), "admin"), (port, "guest") })
                Assert.Contains(StoreJobs.ConnectFails(Create(p, user)), m => m.Status == DataStoreCheckStatus.Failed);
        }

        /// <summary>
        /// A stream whose device description is missing is still stored, and its one record gives
        /// a location that does not vary.
        /// </summary>
        [Fact]
        public async Task StreamWithoutDeviceDescriptionIsStored_WithUnvaryingLocation()
        {
            int port = MqttBroker.FreePort();
            using var server = new IoTDBStandInServer("127.0.0.1", port, "admin", "pw");
            DataStore store = Create(port, "admin");
            store.Connect(true, "test store");
            try
            {
                using var symbols = FileStoreJobs.Symbols();
                // A unique alias lets Browse pick out this test's record by alias alone.
                string alias = "Machine" + Guid.NewGuid().ToString("N")[..8];
                var desc = new TcIoTStream_Desc { SystemID = Guid.NewGuid(), Layout = symbols.Header.Hash, CycleTime = FileStoreJobs.CycleTime, DataSize = 12 };
                // The null device description is the case under test; the item must still be
                // created.
                DataStorageItem item = store.InitializeNewStorageItem("Test/Machine", alias, "Run", null, desc, symbols);
                Assert.NotNull(item);
                item.BufferStreamData(FileStoreJobs.Sample(symbols, 0));
                await item.WriteToStore();
                item.Close();

                HistoricalRecordingInfo recording = Assert.Single(store.Browse(), r => r.Alias == alias);
                store.GetLocation(recording, out _, out _, out _, out bool varying);
                Assert.False(varying);
                // The record is deleted inside the try, while Disconnect in the finally runs even
                // when an assertion fails.
                store.DeleteHistoricalRecording(recording);
            }
            finally { store.Disconnect(); }
        }
    }
}
