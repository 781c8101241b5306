/*
 * Registers an auto-start recording with the running service's AutoStartRecordingHandler and waits
 * until the storage handle has it active. It then disconnects the server and connects a new
 * AnalyticsStorageProviderServer with the same settings, expecting the recording to be active
 * again. The finally block deletes every saved auto-start of the new server and disconnects it, so
 * the saved recording does not carry over to later tests of the collection.
 */
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Server;
using TwinCAT.Analytics.StorageProvider.StorageHandler.Helper;
using Xunit;
using static TF3520.Tests.Service.ServiceFixture;

namespace TF3520.Tests.Service
{
    /// <summary>An auto-start recording, saved by the service, runs again when the service starts anew.</summary>
    [Collection(ServiceCollection.Collection)]
    public class AutoStartTests : IClassFixture<ServiceFixture>
    {
        readonly ServiceFixture fx;

        public AutoStartTests(ServiceFixture fx) => this.fx = fx;

        [Fact]
        public async Task AutoStartRecordingRunsAgainWhenTheServiceStarts()
        {
            // Waits up to 60 s for the fixture's storage to be active before a recording is added
            // for it.
            await Until(() => fx.Get<IStorageHandle>("StorageHdl").IsActive(fx.Storage), 60);
            var cmd = new TcIoTAlySPRecordData_Cmd { Recording = RecordMode.AutoStart, Storage = fx.Storage, Topic = "StandIn/Auto", Alias = "Auto", RecordName = "Run",
                Mode = SymbolMode.All, RecordDataKey = Guid.NewGuid() };
            fx.Get<AutoStartRecordingHandler>("AutoStartHandler").AddAutoStartRecording(cmd);
            await Until(() => fx.Get<IStorageHandle>("StorageHdl").AllActiveRecordData.Any(r => r.Cmd?.Topic == cmd.Topic));

            // the service stops and starts again: its storage slave comes online after the saved auto-starts were read
            await fx.Server.Disconnect();
            // The new instance reuses the old settings, so it reads the same saved auto-starts and
            // serves the same storage.
            var server = new AnalyticsStorageProviderServer(fx.Server.Settings);
            try
            {
                Assert.True(await server.Connect().WaitAsync(TimeSpan.FromSeconds(60)));
                await Until(() => Get<IStorageHandle>(server, "StorageHdl").AllActiveRecordData.Any(r => r.Cmd?.Topic == cmd.Topic), 60);
            }
            finally
            {
                // If the field holds null, the fallback to an empty list lets the loop run zero
                // times.
                var autoStarts = Get<AutoStartRecordingHandler>(server, "AutoStartHandler");
                // ToList copies the keys first, so the deletions do not happen while the live key
                // collection is being enumerated.
                foreach (var autoStart in autoStarts?.AutoStartRecordings.Keys.ToList() ?? [])
                    autoStarts!.DeleteAutoStartRecording(autoStart);
                await server.Disconnect();
            }
        }
    }
}
