using InfluxDB2StandIn;
using TF3520.Tests.Mqtt;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Storage;
using Xunit;

namespace TF3520.Tests.Stores
{
    /// <summary>The InfluxDB store (031) on the InfluxDB 2 stand-in, created through DataStore.CreateStorage.</summary>
    public class InfluxDBStoreTests
    {
        static DataStore Connect(int port, string connectionString, string token, List<DataStoreStatusMessageEventArgs> messages)
        {
            var settings = ServerStoreJobs.Settings("InfluxDB", "InfluxDBStorageSettings", "Influx " + Guid.NewGuid().ToString("N"), 204800L);
            settings.GetType().GetProperty("ConnectionString")!.SetValue(settings, connectionString);
            settings.GetType().GetMethod("SetPassword")!.Invoke(settings, new object[] { token });
            settings.StorageInfos.StorageGUID = Guid.NewGuid();
            return ServerStoreJobs.Connect(eStoreType.InfluxDB_Plain, settings, messages);
        }

        [Fact]
        public async Task RecordIsWrittenBrowsedReadBackAndDeleted_AndTheChecksPass()
        {
            int port = MqttBroker.FreePort();
            using var server = new InfluxDB2Server(port, "plant", "secret", new[] { "data" });
            var messages = new List<DataStoreStatusMessageEventArgs>();
            DataStore store = Connect(port, $"http://127.0.0.1:{port}?org=plant&bucket=data&token=***&", "secret", messages);
            try
            {
                Assert.Equal(eStorageStatus.Connected, store.StorageStatus);
                await ServerStoreJobs.RecordBrowseReadDelete(store);
                await ServerStoreJobs.Checks(store);
            }
            finally { store.Disconnect(); }
        }

        [Fact]
        public void WrongTokenOrMissingBucketEndsInTheErrorStatus()
        {
            int port = MqttBroker.FreePort();
            using var server = new InfluxDB2Server(port, "plant", "secret", new[] { "data" });
            foreach (var (conn, token, expected) in new[] {
                ($"http://127.0.0.1:{port}?org=plant&bucket=data&token=***&", "wrong", "unauthorized"),
                ($"http://127.0.0.1:{port}?org=plant&bucket=none&token=***&", "secret", "Bucket \"none\" does not exist!") })
            {
                var messages = new List<DataStoreStatusMessageEventArgs>();
                DataStore store = Connect(port, conn, token, messages);
                try
                {
                    Assert.Equal(eStorageStatus.WaitingForConnection, store.StorageStatus);
                    lock (messages)
                        Assert.Contains(messages, m => m.Status == DataStoreCheckStatus.Error && m.Message.Contains(expected));
                }
                finally { store.Disconnect(); }
            }
        }
    }
}
