using TF3520.Tests.Stores;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper.CommandInputs;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.IoT.MQTT;
using Xunit;
using static TF3520.Tests.Slave.SlaveProcesses;

namespace TF3520.Tests.Slave
{
    /// <summary>
    /// The storage slave program (044 on 022) and its cleanup program (016 on 019), started as the
    /// service starts them, driven through the service's side of the internal communication.
    /// </summary>
    [Collection("InternalCommunication")]
    public class StorageSlaveTests
    {
        [Fact]
        public async Task StreamIsRecordedListedReplayedAndDeleted()
        {
            var master = await StartMaster();
            var server = master.CreateSlaveCommunication(NewStorage());
            var online = new TaskCompletionSource<SlaveDescEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            server.ReceivedSlaveDesc += (s, e) => { if (e.Status == SlaveStatus.online) online.TrySetResult(e); };
            var descs = new List<HistoricalStreamDescEventArgs>();
            server.ReceivedHistStreamDesc += (s, e) => { lock (descs) descs.Add(e); };
            Assert.True(await server.Connect());
            var slave = StartSlave(server);
            var broker = ASPMqttConnectionSettings.FromString(master.CommunicationSettings);
            using var symbols = FileStoreJobs.Symbols();
            using var publisherBroker = new TcIoTCommunication_MQTT(broker);
            using var publisher = new TcIoTBinaryStreamClient { MainTopic = "Plant/Machine" };
            try
            {
                // the slave describes itself once its historical streams are provided
                Assert.Equal("Running", (await online.Task.WaitAsync(TimeSpan.FromSeconds(60))).StatusMessage);

                // the device publishes its stream; the slave records it from the internal broker ("" settings)
                publisher.Init(publisherBroker);
                Assert.Equal(0, publisher.SendDeviceDescription("Machine", new Version(1, 0), online: true));
                Assert.Equal(0, publisher.SendStreamDescription(new TcIoTStream_Desc { SystemID = Guid.NewGuid(), Layout = symbols.Header.Hash, CycleTime = FileStoreJobs.CycleTime, DataSize = 12 }));
                Assert.Equal(0, publisher.SendStreamSymbolInfo(symbols.GetRawBuffer()));
                var recordCmd = new TcIoTAlySPRecordData_Cmd { Topic = "Plant/Machine", Alias = "Machine", RecordName = "Run" };
                Guid recordGuid = Guid.NewGuid();
                server.SendStartRecordData(recordCmd, "", recordGuid);
                await Until(() => { lock (descs) return descs.Any(d => d.Records?.Count == 1); });
                for (int i = 0; i < 6; i += 2)
                    Assert.Equal(0, publisher.SendStreamData(Data(symbols, i, 2)));
                await Task.Delay(2000);
                recordCmd.Recording = RecordMode.Stop;
                server.SendStopRecordData(recordCmd, recordGuid);

                // listed: the recording's description with its record over all samples
                var listed = await Until(() => { lock (descs) return descs.LastOrDefault(d => d.Records?.Count == 1 && d.Records[0].EndTimestamp == FileStoreJobs.Expected(5).Item1); });
                Assert.Equal(("Machine", "Plant/Machine", FileStoreJobs.Start), (listed.StreamAlias, listed.StreamTopic, listed.Records[0].StartTimestamp));

                // replayed to a result topic
                using var replayBroker = new TcIoTCommunication_MQTT(broker);
                using var replay = new TcIoTBinaryStreamClient { StreamTopic = "Replay/1" };
                var samples = new List<(long, double, int)>();
                var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                replay.Data_Bin_Receive += (s, e) => { lock (samples) samples.AddRange(e.Stream.Data.GetBinaryStreamSamples().Select(x => (x.Timestamp, x.GetValue<double>(0, 8), x.GetValue<int>(8, 4)))); };
                replay.Status_Receive += (s, e) => { if (e.Status.Status == nameof(HistStreamState.Finished)) finished.TrySetResult(); };
                replay.Init(replayBroker);
                replay.AddDataNotification();
                replay.AddStatusNotification();
                server.SendStartHistoricalData(new GetHistoricalStreamInput { RecordingID = listed.HistStreamID, RecordID = -1, ResultTopic = "Replay/1", Mode = SymbolMode.All,
                    StartTimestamp = FileStoreJobs.Start, EndTimestamp = FileStoreJobs.Expected(5).Item1 }, Guid.NewGuid());
                await finished.Task.WaitAsync(TimeSpan.FromSeconds(30));
                await Task.Delay(500);
                lock (samples) Assert.Equal(Enumerable.Range(0, 6).Select(FileStoreJobs.Expected), samples);

                // deleted: its description is withdrawn (an empty one, as the service's storage channel reads it)
                server.SendDeleteHistoricalStream(listed.HistStreamID);
                await Until(() => { lock (descs) return descs.Any(d => d.StreamID == listed.HistStreamID && (d.IsEmpty || d.IsDeleted)); });
            }
            finally
            {
                await Stop(slave, server, master);
            }
            // Ping 0 ended the slave (and its cleanup program) normally
            Assert.Equal(0, slave.ExitCode);
        }

        [Fact]
        public async Task CleanupBySampleCountRemovesTheOldestSamples()
        {
            // a recording of samples 0..5 in data files of one second (two samples each)
            Guid storage = NewStorage(maxDuration: 1);
            DataStore store = DataStore.CreateStorage(eStoreType.AnalyticsFile, storage, new StorageUpdates());
            using var symbols = FileStoreJobs.Symbols();
            store.Connect();
            FileStoreJobs.Record(store, symbols, 6);
            store.Disconnect();

            var master = await StartMaster();
            var server = master.CreateSlaveCommunication(storage);
            var cleanup = master.CreateCleanupCommunication(storage);
            var descs = new List<HistoricalStreamDescEventArgs>();
            server.ReceivedHistStreamDesc += (s, e) => { lock (descs) descs.Add(e); };
            var cleanupRunning = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            cleanup.ReceivedSlaveDesc += (s, e) => { if (e.StatusMessage == "Cleanup running") cleanupRunning.TrySetResult(); };
            Assert.True(await server.Connect());
            Assert.True(await cleanup.Connect());
            var slave = StartSlave(server);
            try
            {
                // the slave started its cleanup program, which reports on the storage's cleanup communication
                await cleanupRunning.Task.WaitAsync(TimeSpan.FromSeconds(60));
                var listed = await Until(() => { lock (descs) return descs.LastOrDefault(d => d.Records?.Count == 1); });
                Assert.Equal((FileStoreJobs.Start, FileStoreJobs.Expected(5).Item1), (listed.Records[0].StartTimestamp, listed.Records[0].EndTimestamp));

                // keep two samples: the cleanup program deletes the four oldest, the slave describes the rest
                cleanup.SendStartCleanup(new TcIoTAlySPCleanupControl_Cmd { CleanupKey = Guid.NewGuid(), Mode = CleanupMode.SampleCntBased, ModeParameter = 2,
                    Scope = CleanupScope.Recording, TargetID = listed.HistStreamID, CheckInterval = 500 }, new CleanupInternalCmdInfo());
                await Until(() => { lock (descs) return descs.Any(d => d.Records?.Count == 1 && d.Records[0].StartTimestamp == FileStoreJobs.Expected(4).Item1); });
            }
            finally
            {
                await cleanup.Disconnect();
                cleanup.Dispose();
                await Stop(slave, server, master);
            }
            // what the store holds afterwards
            store = DataStore.CreateStorage(eStoreType.AnalyticsFile, storage, new StorageUpdates());
            store.Connect();
            try
            {
                Assert.Equal(new[] { FileStoreJobs.Expected(4), FileStoreJobs.Expected(5) }, FileStoreJobs.ReadBack(store, Assert.Single(store.Browse()), symbols));
            }
            finally
            {
                store.Disconnect();
            }
        }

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

        static async Task<T> Until<T>(Func<T> found)
        {
            for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; await Task.Delay(100))
                if (found() is T value && !value.Equals(default(T)))
                    return value;
            throw new TimeoutException();
        }

        /// <summary>Samples from..from+count-1 as one binary stream packet, as a controller sends them.</summary>
        static byte[] Data(TcIoTSymbolStream symbols, int from, int count)
        {
            var header = new TcIoTBinaryStreamHeader(1, 1, 12, TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_None,
                TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags.SampleTimeStamp, (uint)FileStoreJobs.CycleTime, symbols.Header.Hash);
            var data = new MemoryStream();
            header.WriteToStream(data);
            using var writer = new TcIoTBinaryStreamWriter();
            for (int i = from; i < from + count; i++)
                writer.Write(FileStoreJobs.Sample(symbols, i));
            writer.Flush(data, header);
            return data.ToArray();
        }
    }
}
