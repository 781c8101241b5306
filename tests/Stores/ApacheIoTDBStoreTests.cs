/*
 * Runs the IoTDB store against a local IoTDBStandInServer started on a free port, with admin and
 * pw as its credentials. Most tests build the store through StoreJobs and drive its public calls.
 * Two tests use reflection to reach internal state: the shared session pool of a connected client,
 * and the store manager type found in the settings assembly. Each test disposes its server with
 * using, and each store it connected is disconnected in a finally block.
 */
using System.Collections;
using System.Reflection;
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
        /// <summary>
        /// The port and user are parameters, so a test can aim at a port with no server or at a
        /// user the server rejects. Each store gets a new StorageGUID.
        /// </summary>
        static DataStore Create(int port, string user)
        {
            var settings = StoreJobs.Settings("ApacheIoTDB", "ApacheIoTDBStorageSettings", "127.0.0.1", port, user, "pw", 4);
            settings.StorageInfos.StorageGUID = Guid.NewGuid();
            return StoreJobs.Create(eStoreType.Apache_IoTDB, settings);
        }

        /// <summary>
        /// The round trip and the checks run on two separate stores against the same server.
        /// </summary>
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
            // The cases are a second free port where nothing listens, and the right port with user
            // guest, which this server does not accept. Each case needs at least one message with
            // the Failed status.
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
                // The alias is made unique with the first 8 hex characters of a Guid, so the
                // Single at the browse step matches only this recording.
                string alias = "Machine" + Guid.NewGuid().ToString("N")[..8];
                var desc = new TcIoTStream_Desc { SystemID = Guid.NewGuid(), Layout = symbols.Header.Hash, CycleTime = FileStoreJobs.CycleTime, DataSize = 12 };
                // The device description argument is null, which is the case under test.
                DataStorageItem item = store.InitializeNewStorageItem("Test/Machine", alias, "Run", null, desc, symbols);
                Assert.NotNull(item);
                // One sample is buffered, written and the item closed, so the recording holds
                // exactly one record.
                item.BufferStreamData(FileStoreJobs.Sample(symbols, 0));
                await item.WriteToStore();
                item.Close();

                HistoricalRecordingInfo recording = Assert.Single(store.Browse(), r => r.Alias == alias);
                // Only the varying flag of GetLocation is checked.
                store.GetLocation(recording, out _, out _, out _, out bool varying);
                Assert.False(varying);
                // The recording is deleted so later tests on the server do not see it.
                store.DeleteHistoricalRecording(recording);
            }
            finally { store.Disconnect(); }
        }

        /// <summary>The connection check of a connected store's session pool runs again when it is started after a stop.</summary>
        [Fact]
        public async Task ConnectionCheckRunsAgainWhenStartedAfterAStop()
        {
            int port = MqttBroker.FreePort();
            using var server = new IoTDBStandInServer("127.0.0.1", port, "admin", "pw");
            DataStore store = Create(port, "admin");
            store.Connect(true, "test store");
            try
            {
                // The client's connectionKey indexes a static _sessionPools dictionary, so clients
                // with the same key share one pool.
                object client = store.GetType().GetField("Client", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(store)!;
                string key = (string)client.GetType().GetField("connectionKey", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(client)!;
                object pool = ((IDictionary)client.GetType().GetField("_sessionPools", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!)[key]!;
                // Each Task is awaited, so the check is fully stopped before it is started again.
                await (Task)pool.GetType().GetMethod("StopConnectionCheck")!.Invoke(pool, null)!;
                await (Task)pool.GetType().GetMethod("StartConnectionCheck")!.Invoke(pool, null)!;
                Assert.True((bool)pool.GetType().GetProperty("ConnectionCheckRunning")!.GetValue(pool)!);
            }
            finally { store.Disconnect(); }
        }

        /// <summary>A storage the catalogue keeps under a system alias is found again by a lookup without one.</summary>
        [Fact]
        public void StorageKeptUnderASystemAliasIsFoundByALookupWithoutOne()
        {
            Type settingsType = StoreJobs.Settings("ApacheIoTDB", "ApacheIoTDBStorageSettings", "127.0.0.1", 6667, "admin", "pw", 4).GetType();
            // The manager type is found in the same assembly as the settings type and is built
            // with a Guid string.
            dynamic manager = Activator.CreateInstance(settingsType.Assembly.GetTypes().Single(t => t.Name == "ApacheIoTDBStoreManager"), Guid.NewGuid().ToString())!;
            manager.Connect();
            try
            {
                Guid system = Guid.NewGuid(), layout = Guid.NewGuid();
                // Both lookups pass the same system, layout and other values and differ only in
                // systemIDAlias.
                long Lookup(string systemIDAlias) => manager.ReturnOrAddStorage(system, new byte[] { 1 }, layout, 12u, "Test/Machine", systemIDAlias, "Machine",
                    HistoricalRecordingInfo.RecordingStreamType.CyclicStream, "plc", "");
                // The first call adds the storage under Plant; the call with a null alias must
                // return the same id rather than add another.
                Assert.Equal(Lookup("Plant"), Lookup(null));
            }
            finally { manager.Disconnect(); }
        }
    }
}
