/*
 * Runs the storage check tool as its own process and turns its "StatusMsg: " output lines back
 * into status messages, then asserts the final status of each stage. The first test saves an
 * analytics-file storage that holds a recording and passes its check settings as base64 of a JSON
 * list. The second passes a missing folder as plain options. The third points a PostgreSQL check
 * at a local TCP listener that accepts connections and never replies. The stage CheckStages.None
 * carries the overall result in every case.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.StorageCheck;
using TwinCAT.IoT.Communication.Stream;
using Xunit;
using static TF3520.Tests.Stores.FileStoreJobs;

namespace TF3520.Tests.Tools
{
    /// <summary>The storage check tool (007 on 023) in out/Tools/StorageCheck on analytics-file stores and a PostgreSQL server that never answers.</summary>
    public class StorageCheckTests
    {
        /// <summary>
        /// The exit code is ignored; only the status message lines are kept, and the other output
        /// is dropped.
        /// </summary>
        static async Task<List<StorageCheckStatusMessageEventArgs>> Check(params string[] args)
        {
            var (_, lines) = await ToolProcesses.Run(ASPDefinitions.sStorageCheckFolder, "TwinCAT.Analytics.StorageProvider.StorageCheckTool", args);
            return lines.Where(l => l.StartsWith("StatusMsg: ")).Select(StorageCheckStatusMessageEventArgs.Parse).ToList();
        }

        /// <summary>
        /// Checking and Done only mark progress, so the last other status of the stage is its
        /// verdict; for Checking, Successfull, Done it gives Successfull. If a stage has no such
        /// status, Last throws and the test fails.
        /// </summary>
        static StorageCheckStatus Last(List<StorageCheckStatusMessageEventArgs> messages, CheckStages stage) =>
            messages.Last(m => m.TargetStage == stage && m.Status != StorageCheckStatus.Done && m.Status != StorageCheckStatus.Checking).Status;

        [Fact]
        public async Task StoreOnAWritableFolderPassesEveryStage()
        {
            string folder = NewFolder();
            // The folder goes in as the connection string of a non-specific setting, which is
            // turned into type-specific settings with their own storage GUID.
            var settings = SlaveSettings.CreateTypespecificSlaveSettings_ByNonSpecificSettings(new StorageSetting_V2 { StoreType = eStoreType.AnalyticsFile, StorageConnString = folder });
            Assert.True(settings.Save());
            DataStore store = DataStore.CreateStorage(eStoreType.AnalyticsFile, settings.GetSettingsXML(), new StorageUpdates());
            store.Connect();
            // Two samples are recorded first, so every stage runs against a store that already
            // holds a recording.
            using (TcIoTSymbolStream symbols = Symbols())
                Record(store, symbols, 2);
            store.Disconnect();

            var check = StorageCheckSettings.CreateAlyOrCSVFileSettings("Files", settings.StorageInfos.StorageGUID, eStoreType.AnalyticsFile, folder);
            // Every stage the settings offer is enabled; the assertion below fixes that count at
            // five.
            check.Stages = check.AvailableStages;
            // as StorageCheckToolHandler hands the settings to the tool
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new List<StorageCheckSettings> { check })));
            var messages = await Check("-getuiinfo", "-jsonsettingsencoded", encoded);

            Assert.Equal(5, StageHelpers.FlagsInMask(check.Stages).Count());
            // CheckStages.None is appended so the overall result must also be Successfull.
            Assert.All(StageHelpers.FlagsInMask(check.Stages).Append(CheckStages.None), stage => Assert.Equal(StorageCheckStatus.Successfull, Last(messages, stage)));
        }

        [Fact]
        public async Task FolderThatDoesNotExistFailsAtThePathStage()
        {
            // The store is given as plain options here, and not as encoded JSON settings.
            var messages = await Check("-getuiinfo", "-storetype", "AnalyticsFile", "-folderpath", Path.Combine(NewFolder(), "missing"));

            Assert.Equal(StorageCheckStatus.Failed, Last(messages, CheckStages.PathExistance));
            // Once the path stage has failed, the later stages are reported as Skipped and not
            // run.
            Assert.Equal(StorageCheckStatus.Skipped, Last(messages, CheckStages.Connect));
            Assert.Equal(StorageCheckStatus.Skipped, Last(messages, CheckStages.HasWritePermission));
            Assert.Equal(StorageCheckStatus.Failed, Last(messages, CheckStages.None));
        }

        [Fact]
        public async Task ServerThatNeverAnswersTimesOutAndFails()
        {
            // a server that accepts the connection and never answers
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var clients = new List<TcpClient>();
            // Accepted clients are kept in the list so their connections stay open without a
            // reply. The loop ends when stopping the listener throws ObjectDisposedException or
            // SocketException.
            _ = Task.Run(async () => { try { while (true) clients.Add(await listener.AcceptTcpClientAsync()); } catch (ObjectDisposedException) { } catch (SocketException) { } });
            try
            {
                // The listener was bound to port 0, so the port the system picked is read back
                // from LocalEndpoint.
                var check = StorageCheckSettings.CreatePostgreDBSettings("Silent", Guid.NewGuid(), "127.0.0.1", "db", ((IPEndPoint)listener.LocalEndpoint).Port, "u", "p");
                // Only the Connect stage runs, so the result concerns the connection alone.
                check.Stages = CheckStages.Connect;
                string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new List<StorageCheckSettings> { check })));
                var messages = await Check("-getuiinfo", "-jsonsettingsencoded", encoded);

                // A server that accepts but stays silent gives Timedout at the Connect stage,
                // while the overall result is Failed.
                Assert.Equal(StorageCheckStatus.Timedout, Last(messages, CheckStages.Connect));
                Assert.Equal(StorageCheckStatus.Failed, Last(messages, CheckStages.None));
            }
            finally
            {
                listener.Stop();
                // Stopping the listener does not close connections it already accepted, so they
                // are disposed here.
                clients.ForEach(c => c.Dispose());
            }
        }
    }
}
