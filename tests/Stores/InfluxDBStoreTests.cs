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
        static DataStore Create(int port, string bucket, string token)
        {
            var settings = StoreJobs.Settings("InfluxDB", "InfluxDBStorageSettings", "Influx " + Guid.NewGuid().ToString("N"), 204800L);
            settings.GetType().GetProperty("ConnectionString")!.SetValue(settings, $"http://127.0.0.1:{port}?org=plant&bucket={bucket}&token=***&");
            settings.GetType().GetMethod("SetPassword")!.Invoke(settings, new object[] { token });
            settings.StorageInfos.StorageGUID = Guid.NewGuid();
            return StoreJobs.Create(eStoreType.InfluxDB_Plain, settings);
        }

        [Fact]
        public async Task RecordIsWrittenBrowsedReadBackAndDeleted_AndTheChecksPass()
        {
            int port = MqttBroker.FreePort();
            using var server = new InfluxDB2Server(port, "plant", "secret", new[] { "data" });
            await StoreJobs.WriteBrowseReadDelete(Create(port, "data", "secret"));
            await StoreJobs.Checks(Create(port, "data", "secret"));
        }

        [Fact]
        public void WrongTokenOrMissingBucketEndsInTheErrorStatus()
        {
            int port = MqttBroker.FreePort();
            using var server = new InfluxDB2Server(port, "plant", "secret", new[] { "data" });
            foreach (var (bucket, token, expected) in new[] { ("data", "wrong", "unauthorized"), ("none", "secret", "Bucket \"none\" does not exist!") })
                Assert.Contains(StoreJobs.ConnectFails(Create(port, bucket, token)), m => m.Status == DataStoreCheckStatus.Error && m.Message.Contains(expected));
        }
    }
}
