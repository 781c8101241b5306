using System.Reflection;
using TF3520.Tests.Mqtt;
using TF3520.Tests.Stores;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Distributor;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.MQTT;
using Xunit;
using static TF3520.Tests.Slave.SlaveProcesses;

namespace TF3520.Tests.Slave
{
    /// <summary>
    /// The storage slave program (044 on 022), started as the service starts it. Its jobs (record, list,
    /// replay, delete, cleanup through its cleanup program) are tested through the service (tests/Service).
    /// </summary>
    [Collection("InternalCommunication")]
    public class StorageSlaveTests
    {
        [Fact]
        public async Task SlaveOfAStorageWithoutSettingsEnds()
        {
            var master = await StartMaster();
            var server = master.CreateSlaveCommunication(Guid.NewGuid());
            Assert.True(await server.Connect());
            var slave = StartSlave(server);
            try
            {
                // no store can be made: the slave logs it and its process ends
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                await slave.WaitForExitAsync(cts.Token);
            }
            finally
            {
                await Stop(slave, server, master);
            }
        }

        /// <summary>
        /// The cleanup program's publisher on one cleanup key, for an analytics file store with two
        /// recordings of 4 samples, on a broker of the distributor; a publish of a record's whole window.
        /// </summary>
        static async Task CleanupPublisher(Func<object, Func<string, RecordInfo, bool>, List<RecordInfo>, int, TcIoTServer, Task> job)
        {
            int port = MqttBroker.FreePort();
            var broker = new TcIoTServer("127.0.0.1", port);
            broker.AddUser("u", "p");
            await broker.Start(false);
            DataStore store = FileStoreJobs.CreateStore(eStoreType.AnalyticsFile, FileStoreJobs.NewFolder());
            store.Connect();
            try
            {
                using var symbols = FileStoreJobs.Symbols();
                FileStoreJobs.Record(store, symbols, 4);
                FileStoreJobs.Record(store, symbols, 4);
                new ASPMqttConnectionSettings("broker", new ConnectionSettings { Broker = "127.0.0.1", BrokerPort = port, UserID = "u", Password = "p" }).Write(out string settings);
                Type type = typeof(CleanupSlave_Client).Assembly.GetType("TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup.CleanupMqttPublisher")!;
                object publisher = Activator.CreateInstance(type, BindingFlags.NonPublic | BindingFlags.Instance, null, [(Func<DataStore>)(() => store)], null)!;
                Guid key = Guid.NewGuid();
                bool Publish(string topic, RecordInfo record) =>
                    (bool)type.GetMethod("PublishWindow")!.Invoke(publisher, [key, topic, settings, record, record.StartTimestampTicks, record.EndTimestampTicks])!;
                await job(publisher, Publish, store.Browse().Select(r => store.BrowseRecords(r).Single()).ToList(), port, broker);
                type.GetMethod("Release")!.Invoke(publisher, [key]);
            }
            finally
            {
                store.Disconnect();
                await broker.Stop();
            }
        }

        /// <summary>A window of another recording on the same cleanup key is streamed under that recording's description.</summary>
        [Fact]
        public Task CleanupPublisherDescribesAWindowOfAnotherRecording() => CleanupPublisher(async (publisher, publish, records, port, broker) =>
        {
            using var listener = new TcIoTCommunication_MQTT(new ConnectionSettings { Broker = "127.0.0.1", BrokerPort = port, UserID = "u", Password = "p" });
            var described = new List<string>();
            listener.NotificationReceived += (s, e) => { if (e.Notification.EndsWith("Tx/Desc")) lock (described) described.Add(new TcIoTStream_Desc(e.Data).SystemID.ToString()); };
            Assert.Equal(0, await listener.ConnectAsync());
            Assert.Equal(0, await listener.AddNotificationAsync("Cleanup/#"));
            foreach (RecordInfo record in records)
                Assert.True(publish("Cleanup/Result", record));
            SpinWait.SpinUntil(() => { lock (described) return described.Count == records.Count; }, TimeSpan.FromSeconds(10));
            lock (described)
                Assert.Equal(records.Select(r => r.HistoricalRecordingInfo.SystemID), described);
            await listener.DisconnectAsync();
        });

        /// <summary>A publish with another topic on the key waits for the publish that holds the key's connection, then goes out on a new one.</summary>
        [Fact]
        public Task CleanupPublisherKeepsAConnectionThatAPublishHolds() => CleanupPublisher(async (publisher, publish, records, port, broker) =>
        {
            Assert.True(publish("Cleanup/Result", records[0]));
            // a publish on the key holds its connection
            object connection = ((System.Collections.IDictionary)publisher.GetType().GetField("_connections", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(publisher)!).Values.Cast<object>().Single();
            var gate = (SemaphoreSlim)connection.GetType().GetField("Gate", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(connection)!;
            gate.Wait();
            Task<bool> other = Task.Run(() => publish("Cleanup/Other", records[0]));
            await Task.Delay(500);
            gate.Release();
            Assert.True(await other);
        });

        /// <summary>A window that cannot be sent, its broker gone, is not reported as published, so cleanup keeps its data.</summary>
        [Fact]
        public Task CleanupPublisherReportsAWindowItCouldNotSend() => CleanupPublisher(async (publisher, publish, records, port, broker) =>
        {
            Assert.True(publish("Cleanup/Result", records[0]));
            await broker.Stop();
            Assert.False(publish("Cleanup/Result", records[1]));
        });
    }
}
