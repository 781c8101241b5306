/*
 * Runs the InfluxDB store against a local InfluxDB2Server on a free port, through the shared
 * StoreJobs and FileStoreJobs helpers. Each store is built from the plug-in's own settings class,
 * loaded by reflection, and created as the slave creates it. The tests cover a full record cycle
 * with the storage checks, a write that fails while the server is down, the upgrade of an older
 * SQLite catalogue on connect, and connections with a wrong token or bucket.
 */
using InfluxDB2StandIn;
using TF3520.Tests.Mqtt;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;
using Xunit;

namespace TF3520.Tests.Stores
{
    /// <summary>The InfluxDB store (031) on the InfluxDB 2 stand-in, created through DataStore.CreateStorage.</summary>
    public class InfluxDBStoreTests
    {
        /// <summary>
        /// The settings type exists only in the plug-in assembly loaded at run time, so its
        /// connection string and password are set by reflection; each call also gets a new name and
        /// StorageGUID.
        /// </summary>
        static DataStore Create(int port, string bucket, string token)
        {
            var settings = StoreJobs.Settings("InfluxDB", "InfluxDBStorageSettings", "Influx " + Guid.NewGuid().ToString("N"), 204800L);
            settings.GetType().GetProperty("ConnectionString")!.SetValue(settings, $"http://127.0.0.1:{port}?org=plant&bucket={bucket}&token=***&");
            // The token goes through SetPassword, not the connection string; the wrong-token case
            // depends on this value reaching the server.
            settings.GetType().GetMethod("SetPassword")!.Invoke(settings, new object[] { token });
            settings.StorageInfos.StorageGUID = Guid.NewGuid();
            return StoreJobs.Create(eStoreType.InfluxDB_Plain, settings);
        }

        [Fact]
        public async Task RecordIsWrittenBrowsedReadBackAndDeleted_AndTheChecksPass()
        {
            // Both jobs create their own store from the same settings, and each job disconnects
            // its store in its finally block.
            int port = MqttBroker.FreePort();
            using var server = new InfluxDB2Server(port, "plant", "secret", new[] { "data" });
            await StoreJobs.WriteBrowseReadDelete(Create(port, "data", "secret"));
            await StoreJobs.Checks(Create(port, "data", "secret"));
        }

        [Fact]
        public async Task SamplesOfAFailedWriteAreWrittenByTheNextWrite()
        {
            int port = MqttBroker.FreePort();
            // This is not a using declaration, because the server is disposed and replaced
            // mid-test; the finally block disposes whichever instance the variable holds last.
            var server = new InfluxDB2Server(port, "plant", "secret", new[] { "data" });
            DataStore store = Create(port, "data", "secret");
            store.Connect(true, "test store");
            try
            {
                using TcIoTSymbolStream symbols = FileStoreJobs.Symbols();
                string alias = "Machine" + Guid.NewGuid().ToString("N")[..8];
                var desc = new TcIoTStream_Desc { SystemID = Guid.NewGuid(), Layout = symbols.Header.Hash, CycleTime = FileStoreJobs.CycleTime, DataSize = 12 };
                DataStorageItem item = store.InitializeNewStorageItem("Test/Machine", alias, "Run", new TcIoTDevice_Desc(), desc, symbols);
                for (int i = 0; i < 3; i++)
                    item.BufferStreamData(FileStoreJobs.Sample(symbols, i));
                // the server is gone while the buffer is written: the write fails, the next one writes the samples
                server.Dispose();
                // With no server listening, the first write throws. The three buffered samples
                // must survive for the next write, and the read-back of samples 0 to 2 checks
                // exactly that.
                await Assert.ThrowsAnyAsync<Exception>(() => item.WriteToStore());
                server = new InfluxDB2Server(port, "plant", "secret", new[] { "data" });
                await item.WriteToStore();
                item.Close();

                // the store has reconnected after the failure before it is read
                for (DateTime until = DateTime.UtcNow.AddSeconds(60); store.StorageStatus != eStorageStatus.Connected && DateTime.UtcNow < until; )
                    await Task.Delay(100);
                // The loop above waits up to 60 s for the reconnect; on timeout it falls through
                // and these asserts fail instead.
                HistoricalRecordingInfo recording = Assert.Single(store.Browse(), r => r.Alias == alias);
                Assert.Equal(Enumerable.Range(0, 3).Select(FileStoreJobs.Expected), FileStoreJobs.ReadBack(store, recording, symbols));
            }
            finally
            {
                store.Disconnect();
                server.Dispose();
            }
        }

        /// <summary>A catalogue of the older layout (tbl_Storages_V2 only): its storages are copied into tbl_Storages on connect.</summary>
        [Fact]
        public void AnOlderCatalogueWithOnlyTheV2StorageTableIsUpgradedOnConnect()
        {
            Type settingsType = StoreJobs.Settings("InfluxDB", "InfluxDBStorageSettings", "Influx " + Guid.NewGuid().ToString("N"), 204800L).GetType();
            // The static field gives the folder of the store's SQLite catalogues. The file is
            // named after the same name the manager is created with below.
            string folder = (string)settingsType.GetField("Influx_SQLite_FolderPath")!.GetValue(null)!;
            string name = Guid.NewGuid().ToString();
            Directory.CreateDirectory(folder);
            // Pooling=False closes the file when this block ends, before the manager opens the
            // same database.
            using (var db = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(folder, $"InfluxDB_{name}_DataManagement.db") + ";Pooling=False"))
            {
                db.Open();
                using var cmd = db.CreateCommand();
                // The old table has no LoggerStreamType column, yet the upgraded storage is
                // expected to report "plc".
                cmd.CommandText = "CREATE TABLE tbl_Storages_V2 (ID INTEGER PRIMARY KEY NOT NULL, SystemID TEXT, SystemIDAlias TEXT, SymbolInfo BLOB, Layout TEXT, DataSize INTEGER, Topic TEXT, Alias TEXT, RecordAutoID INTEGER);" +
                    $"INSERT INTO tbl_Storages_V2 VALUES (1, '{Guid.NewGuid()}', 'Plant', x'00', '{Guid.NewGuid()}', 12, 'Test/Machine', 'Machine', 3);";
                cmd.ExecuteNonQuery();
            }

            // The manager type is internal to the plug-in, so it is created by reflection and
            // called through dynamic.
            dynamic manager = Activator.CreateInstance(settingsType.Assembly.GetTypes().Single(t => t.Name == "InfluxDBStoreManager"), name)!;
            manager.Connect();
            try
            {
                var storages = ((System.Collections.IEnumerable)manager.getStorages()).Cast<dynamic>().Select(s => ((string)s.Topic, (string)s.Alias, (string)s.LoggerStreamType)).ToList();
                Assert.Equal(new[] { ("Test/Machine", "Machine", "plc") }, storages);
            }
            finally { manager.Disconnect(); }
        }

        [Fact]
        public void WrongTokenOrMissingBucketEndsInTheErrorStatus()
        {
            int port = MqttBroker.FreePort();
            using var server = new InfluxDB2Server(port, "plant", "secret", new[] { "data" });
            // ConnectFails also checks the WaitingForConnection status and disconnects; the
            // message text tells the two failures apart.
            foreach (var (bucket, token, expected) in new[] { ("data", "wrong", "unauthorized"), ("none", "secret", "Bucket \"none\" does not exist!") })
                Assert.Contains(StoreJobs.ConnectFails(Create(port, bucket, token)), m => m.Status == DataStoreCheckStatus.Error && m.Message.Contains(expected));
        }
    }
}
