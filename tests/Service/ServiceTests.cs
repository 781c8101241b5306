/*
 * Drives the service's function services through the shared ServiceFixture. Each test builds a
 * command, passes its raw bytes by name to a private function service of the server through
 * fx.Execute, and checks the effect on the storage handle, the record data manager or MQTT topics
 * of the fixture's broker. Most tests start with Record. It publishes the stream descriptions,
 * waits for the storage to be active, starts a recording, publishes samples, stops it, and polls
 * the historical stream list until a record ends at the last published sample. Each recording test
 * uses its own topic, so records of the other tests in the same storage never match. Waits are
 * Until polls or TaskCompletionSources completed by MQTT handlers and bounded by WaitAsync.
 */
using System.Reflection;
using AnalyticsStreamPublisher;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Payload.Msg;
using TwinCAT.Analytics.StorageProvider.StorageHandler;
using TwinCAT.Analytics.StorageProvider.StorageHandler.Helper;
using TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.Stream;
using Xunit;
using static TF3520.Tests.Service.ServiceFixture;

namespace TF3520.Tests.Service
{
    /// <summary>The service's function services through the storage handle to a running storage slave and its cleanup process.</summary>
    [Collection(ServiceCollection.Collection)]
    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// Upper bound for every wait on a TaskCompletionSource fed by MQTT.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        readonly ServiceFixture fx;

        public ServiceTests(ServiceFixture fx) => this.fx = fx;

        /// <summary>
        /// Read by reflection from the server's private StorageHdl field on each access.
        /// </summary>
        IStorageHandle Storages => fx.Get<IStorageHandle>("StorageHdl");

        /// <summary>
        /// Records the stand-in controller's stream (messages of ten samples) into the storage through the
        /// RecordData service; the stored stream's master id and its record once it holds every sample.
        /// </summary>
        async Task<(long Recording, RecordTimestamps Record)> Record(StreamPublisher publisher, string topic, int messages)
        {
            // SendDescriptions and SendSamples report success as 0.
            Assert.Equal(0, publisher.SendDescriptions());
            // Until treats the default value as not found, so false keeps it polling; here for up
            // to 60 s.
            await Until(() => Storages.IsActive(fx.Storage), 60);
            // RecordDataKey identifies this recording in the record data manager and among the
            // active recordings below.
            var cmd = new TcIoTAlySPRecordData_Cmd { Recording = RecordMode.Start, Storage = fx.Storage, Topic = topic, Alias = topic, RecordName = "Run",
                Mode = SymbolMode.All, RecordDataKey = Guid.NewGuid() };
            await fx.Execute("RecordStreamFunction", cmd.RawData);
            var recordings = fx.Get<RecordDataManager>("RecordDataCtrl");
            // Samples are published only once the recording reports WaitingForData.
            await Until(() => recordings.GetRecordData(cmd.RecordDataKey)?.Status == RecordingState.WaitingForData);
            for (int i = 0; i < messages; i++)
                Assert.Equal(0, publisher.SendSamples());
            // The stop is sent one second after the last sample.
            await Task.Delay(1000);
            cmd.Recording = RecordMode.Stop;
            await fx.Execute("RecordStreamFunction", cmd.RawData);
            // The timestamp of the last published sample. Five messages of ten samples give
            // Published = 50, so last = Start + 49 × CycleTime.
            long last = publisher.Start + (publisher.Published - 1) * StreamPublisher.CycleTime;
            // copied at once: a description is disposed when the slave describes the recording again
            var (id, record) = await Until(() => Storages.GetHistoricalStreamList()
                .Select(d => (d.HistStreamID, d.StreamTopic == topic && d.Records?.FirstOrDefault() is { } r && r.EndTimestamp == last
                    ? new RecordTimestamps(r.RecordAlias, r.RecordID, r.Storage_RecordID, r.StartTimestamp, r.EndTimestamp) : null))
                .FirstOrDefault(x => x.Item2?.EndTimestamp == last));
            // the slave's recording process is gone (it closes a few seconds after it finished writing)
            await Until(() => !Storages.AllActiveRecordData.Any(r => r.RecordDataGuid == cmd.RecordDataKey));
            // The master id and the copied record of the finished recording.
            return (id, record);
        }

        [Fact]
        public async Task StreamIsRecordedListedReplayedAndDeleted()
        {
            // Publishes on the fixture's broker under the topic that Record records.
            using var publisher = new StreamPublisher("127.0.0.1", fx.Port, "StandIn/Machine1");
            var (recording, _) = await Record(publisher, "StandIn/Machine1", 5);
            using var mqtt = fx.Mqtt();

            // listed by the Info service on a result topic
            using var results = new TcIoTClient();
            results.Init(mqtt);
            // Continuations run asynchronously, so the awaiting test code does not run inside the
            // MQTT receive handler.
            var listed = new TaskCompletionSource<TcIoTAlySPHistoricalStream_Desc>(TaskCreationOptions.RunContinuationsAsynchronously);
            results.Bytes_Receive += (s, e) =>
            {
                var desc = new TcIoTAlySPHistoricalStream_Desc(e.Data, false);
                // Other streams listed on the same result topic are ignored.
                if (desc.HistStreamID == recording) listed.TrySetResult(desc);
            };
            // The subscription is made before the Info command is executed, so the listing cannot
            // arrive unheard.
            Assert.Equal(0, results.AddNotification(MainTopic + "Results/List"));
            await fx.Execute("InfoFunction", new TcIoTAlySPInfo_Cmd { InfoType = AlySPInfoType.GetHistoricalStreamList, ResultTopic = MainTopic + "Results/List" }.RawData);
            var list = await listed.Task.WaitAsync(Wait);
            Assert.Equal(("StandIn/Machine1", fx.Storage, publisher.Layout), (list.StreamTopic, list.Storage, list.Layout));

            // replayed by the GetHistoricalData service to a result topic: every published sample
            using var replay = new TcIoTBinaryStreamClient { StreamTopic = MainTopic + "Replay/1" };
            var samples = new List<(long, object[])>();
            var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            replay.Data_Bin_Receive += (s, e) =>
            {
                // The sample layout is packed: a bool at offset 0 (1 byte), a short at 1 (2), an
                // int at 3 (4) and a double at 7 (8). The list is locked because the handler and
                // the test both use it.
                lock (samples) samples.AddRange(e.Stream.Data.GetBinaryStreamSamples().Select(x => (x.Timestamp,
                    new object[] { x.GetValue<bool>(0, 1), x.GetValue<short>(1, 2), x.GetValue<int>(3, 4), x.GetValue<double>(7, 8) })));
            };
            // The replay's Finished status completes the wait.
            replay.Status_Receive += (s, e) => { if (e.Status.Status == nameof(HistStreamState.Finished)) finished.TrySetResult(); };
            replay.Init(mqtt);
            replay.AddDataNotification();
            replay.AddStatusNotification();
            // The recording holds exactly one record. Its start and end timestamps bound the
            // replay.
            var record = list.Records.Single();
            await fx.Execute("GetHistoricalDataFunction", new TcIoTAlySPGetHistorical_Cmd { RecordingID = list.HistStreamID, ResultTopic = MainTopic + "Replay/1",
                Mode = SymbolMode.All, StartTimestamp = record.StartTimestamp, EndTimestamp = record.EndTimestamp }.RawData);
            await finished.Task.WaitAsync(Wait);
            // Data messages arriving within half a second after Finished are still counted.
            await Task.Delay(500);
            // The replay must return the samples in publish order, with no gaps: the n-th at Start
            // + n × CycleTime with the values the publisher produced for n.
            lock (samples)
                Assert.Equal(Enumerable.Range(0, (int)publisher.Published).Select(n => (publisher.Start + n * StreamPublisher.CycleTime, StreamPublisher.Values(n))), samples);

            // deleted by the Delete service
            await fx.Execute("DeleteFunction", new TcIoTAlySPDeleteStorage_Cmd { DeleteType = DeleteCmdType.Storage, StorageGuid = fx.Storage, RecordingID = list.HistStreamID }.RawData);
            // The deletion is done once the stream's id is no longer listed.
            await Until(() => !Storages.GetHistoricalStreamList().Any(d => d.HistStreamID == list.HistStreamID));
        }

        [Fact]
        public async Task RunningReplayTakesTheLimitsOfAnUpdate()
        {
            // 400 samples, replayed one a message until the SetGetHistDataState service's update reaches the storage slave
            using var publisher = new StreamPublisher("127.0.0.1", fx.Port, "StandIn/Machine3");
            // Forty messages of ten samples give 400 samples.
            var (recording, record) = await Record(publisher, "StandIn/Machine3", 40);
            using var mqtt = fx.Mqtt();
            using var replay = new TcIoTBinaryStreamClient { StreamTopic = MainTopic + "Replay/2" };
            var sizes = new List<int>();
            var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            replay.Data_Bin_Receive += (s, e) => { lock (sizes) sizes.Add(e.Stream.Data.GetBinaryStreamSamples().Count()); };
            replay.Status_Receive += (s, e) => { if (e.Status.Status == nameof(HistStreamState.Finished)) finished.TrySetResult(); };
            replay.Init(mqtt);
            replay.AddDataNotification();
            replay.AddStatusNotification();
            // MaxSampleCount 1 makes each replayed message carry one sample, so the replay is
            // still running when the update comes.
            await fx.Execute("GetHistoricalDataFunction", new TcIoTAlySPGetHistorical_Cmd { RecordingID = recording, ResultTopic = MainTopic + "Replay/2",
                MaxSampleCount = 1, Mode = SymbolMode.All, StartTimestamp = record.StartTimestamp, EndTimestamp = record.EndTimestamp }.RawData);
            // The update is sent only after the first replayed message has arrived.
            await Until(() => { lock (sizes) return sizes.Count > 0; });
            // The update names the running replay by its result topic. Once messages may hold 50
            // samples, any message with more than one sample shows that the update reached the
            // slave.
            await fx.Execute("SetGetHistDataStateFunction", new TcIoTAlySPSetGetHistoricalState_Cmd { State = TcIoTAlySPSetGetHistoricalState.Update,
                ResultTopic = MainTopic + "Replay/2", MaxSampleCount = 50, MaxPackageSize_kb = 1000 }.RawData);
            await finished.Task.WaitAsync(Wait);
            lock (sizes)
                Assert.Contains(sizes, n => n > 1);
        }

        [Fact]
        public async Task CleanupBySampleCountRemovesTheOldestSamples()
        {
            // 300 samples, 10 ms apart: three data files and a bit
            using var publisher = new StreamPublisher("127.0.0.1", fx.Port, "StandIn/Machine2");
            // Thirty messages of ten samples give 300 samples.
            var (recording, before) = await Record(publisher, "StandIn/Machine2", 30);

            // keep 100 samples: the storage's cleanup process deletes the oldest data files, the slave describes the rest
            await fx.Execute("CleanupControlFunction", new TcIoTAlySPCleanupControl_Cmd { Action = CleanupControlAction.Start, CleanupKey = Guid.NewGuid(),
                Scope = CleanupScope.Recording, TargetID = recording, Mode = CleanupMode.SampleCntBased, ModeParameter = 100, CheckInterval = 500 }.RawData);
            // A record whose start lies after the old start shows that the oldest data was
            // removed.
            var after = await Until(() => Storages.GetRecords(recording).FirstOrDefault(r => r.StartTimestamp > before.StartTimestamp));
            Assert.Equal(before.EndTimestamp, after.EndTimestamp);
            // The sample count is span ÷ CycleTime + 1. It must be at least the 100 kept and fewer
            // than the 300 recorded, since only whole data files are deleted.
            Assert.InRange((after.EndTimestamp - after.StartTimestamp) / StreamPublisher.CycleTime + 1, 100, 299);
            // the storage's description carries the state its cleanup process describes
            var cleanup = Storages.AvailableSlaveDescs.Single().Info.Cleanup;
            // The cleanup state reported by the storage's slave description.
            Assert.Equal((SlaveStatus.online, "Cleanup running"), (cleanup.Status, cleanup.StatusMessage));
            // killed, it is described offline until the storage slave has restarted it, in the instance description too
            var states = new List<SlaveStatus>();
            // Collects every cleanup state that storage updates report after the kill. The list is
            // locked because handlers and the polling both read it.
            Storages.StorageUpdated += (s, e) => { lock (states) states.Add(((AlySPStorageSlave_Desc)e.StorageDesc).Info.Cleanup.Status); };
            using var mqtt = fx.Mqtt();
            using var instance = new TcIoTClient();
            instance.Init(mqtt);
            var described = new List<SlaveStatus>();
            // The instance description is expected to hold exactly one slave, this storage's.
            instance.Bytes_Receive += (s, e) => { lock (described) described.Add(new TcIoTAlySPInstance_Desc(e.Data, false).Info.Slaves.Single().Cleanup.Status); };
            Assert.Equal(0, instance.AddNotification($"{MainTopic}TcAnalyticsStorageProvider/{fx.ProviderGuid}/Desc"));
            // Uses pgrep, so this step runs only where pgrep exists. It finds the cleanup process
            // whose command line holds this storage's guid and kills it.
            using (var pgrep = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pgrep", ["-f", $"Cleanup.Service.dll {fx.Storage}"]) { RedirectStandardOutput = true })!)
                System.Diagnostics.Process.GetProcessById(int.Parse(pgrep.StandardOutput.ReadToEnd())).Kill();
            // SkipWhile drops states up to the first offline, and Contains then needs an online
            // after it. For example, [online, offline, online] passes, while [online, offline]
            // keeps polling. Both the storage updates and the instance descriptions must show
            // this.
            await Until(() => { lock (states) lock (described) return new[] { states, described }.All(l => l.SkipWhile(s => s != SlaveStatus.offline).Contains(SlaveStatus.online)); });
        }

        [Fact]
        public void TemplateUpdatedWithoutStorageKeepsTheUpdateAfterAReload()
        {
            // Templates are kept by the record data manager, reached through its private field.
            var templates = fx.Get<RecordDataManager>("RecordDataCtrl");
            Guid template = Guid.NewGuid();
            var cmd = new TcIoTAlySPRecordData_Cmd { Storage = fx.Storage, Topic = "StandIn/Template", Alias = "template", RingBuffer = CleanupMode.TimeBased, RingBufferParameter = 5 };
            templates.UpdateOrAddRecordingTemplate(template, cmd, "");
            // the update names no storage: the default storage, as for a new template
            var update = cmd.Copy();
            update.Storage = Guid.Empty;
            update.RingBufferParameter = 9;
            // The update reuses the template's id with an empty storage and a new ring buffer
            // parameter.
            templates.UpdateOrAddRecordingTemplate(template, update, "");

            // After a reload the stored template must hold the default storage and parameter 9.
            // The template is deleted afterwards.
            templates.ReloadTemplates();
            var read = templates.RecordingTemplates[template].RecordingCmd;
            Assert.Equal((fx.Storage, 9), (read.Storage, read.RingBufferParameter));
            templates.DeleteRecordingTemplate(template);
        }

        [Fact]
        public async Task CommandForAnUnknownStorageEndsInItsErrorMessage()
        {
            Guid unknown = Guid.NewGuid();
            using var mqtt = fx.Mqtt();
            using var messages = new TcIoTClient();
            messages.Init(mqtt);
            var message = new TaskCompletionSource<TcIoTAlySPEvent_StorageMsg>(TaskCreationOptions.RunContinuationsAsynchronously);
            messages.Bytes_Receive += (s, e) => message.TrySetResult(new TcIoTAlySPEvent_StorageMsg(e.Data));
            // The + wildcard receives every message topic of the unknown storage's slave.
            Assert.Equal(0, messages.AddNotification($"{MainTopic}TcAnalyticsStorageProvider/{fx.ProviderGuid}/Slaves/{unknown}/Messages/+"));

            // A cleanup Stop for a storage that no slave serves.
            await fx.Execute("CleanupControlFunction", new TcIoTAlySPCleanupControl_Cmd { Action = CleanupControlAction.Stop, Storage = unknown, CleanupKey = Guid.NewGuid() }.RawData);
            var sent = await message.Task.WaitAsync(Wait);
            Assert.Equal((MessageSeverity.Error, unknown), (sent.Severity, sent.StorageGuid));
            // The message must name the unknown storage in its text.
            Assert.Contains($"storage [{unknown}] is unknown or offline", sent.Message);
        }

        /// <summary>
        /// Continues a stream id that was never listed. The test passes if no exception escapes the
        /// call.
        /// </summary>
        [Fact]
        public void ContinueOfAStreamNoLongerListedDoesNotThrowOutOfTheCall()
        {
            // an exception escaping the async void method is posted to the test's context and fails the test
            fx.Get<IHistoricalStreamMan>("HistoricalStreamCtrl").ContinueHistoricalStream(Guid.NewGuid());
        }

        [Fact]
        public void StopAfterCloseEnds()
        {
            // Built on its own, with a fresh StorageHandle and broker manager, not the server's.
            var streams = new ActiveHistoricalStreamsController(new StorageHandle(null), new ExternalBrokerManager());
            streams.Start();
            var stream = new HistoricalStream(Guid.NewGuid(), "Replay/3", HistStreamState.Running, 1, -1, Guid.NewGuid(), 0, 0, 0, 0);
            // The private handler is invoked with a null sender, as if the event had delivered the
            // new stream.
            typeof(ActiveHistoricalStreamsController).GetMethod("NewActiveHistStreamReceived", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(streams, [null, new NewHistStreamsEventArgs([stream])]);
            streams.Close();
            // Stop after Close must finish within 5 s. Wait returns false on timeout, which fails
            // the assertion.
            Assert.True(streams.Stop().Wait(TimeSpan.FromSeconds(5)));
        }
    }
}
