/*
 * Runs the import tool as its own process, driven by DataImportToolHandler, to import a file pair
 * written by the shared file-store helpers into a new analytics-file storage. It then opens that
 * storage directly and reads the samples back. The handler's status and error events feed a
 * completion source and an error list. The tool is closed, and killed if it has not exited, before
 * the storage is opened. A second test starts the tool by hand with a missing source folder and
 * parses its output lines, and a third checks that a negative coordinate after an option is read
 * as that option's value.
 */
using System.Diagnostics;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.DataImport;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.IoT.Communication.Stream;
using Xunit;
using static TF3520.Tests.Stores.FileStoreJobs;

namespace TF3520.Tests.Tools
{
    /// <summary>The import tool (018 on 011) in out/Tools/DataImport, into a saved analytics-file storage.</summary>
    public class DataImportTests
    {
        /// <summary>
        /// CycleTime and DataSize 12 are the values the shared helpers write their samples with,
        /// the same as StoreJobs uses for Symbols.
        /// </summary>
        static DataImportSettings Settings(string source, Guid store) => new DataImportSettings
        {
            SourceDataType = DataImportType.AnalyticsFile, SourceDataPath = source, TargetStoreType = eStoreType.AnalyticsFile, TargetStore = store,
            SystemID = Guid.NewGuid(), SystemIDAlias = "", Source = "import", Topic = "Test/Machine", RecordingAlias = "Machine", RecordName = "Run",
            CycleTime = CycleTime, DataSize = 12,
        };

        [Fact]
        public async Task PairIsImportedAndTheStoreReturnsItsSamples()
        {
            using TcIoTSymbolStream symbols = Symbols();
            // A fresh storage, so after the import it holds only this tool's recording.
            Guid storage = Slave.SlaveProcesses.NewStorage();
            var import = new DataImportToolHandler();
            // Completed by the first Done or Error status; later statuses are ignored by
            // TrySetResult.
            var done = new TaskCompletionSource<DataImportStatusEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            var errors = new List<string>();
            import.StatusChanged += (s, e) => { if (e.Status is DataImportStatus.Done or DataImportStatus.Error) done.TrySetResult(e); };
            import.ErrorOccured += (s, e) => errors.Add(e.ErrorMessage);
            // as the console client starts it: dotnet <Tools/DataImport>/….ImportTool.dll <settings as arguments>
            import.Init(Settings(WriteFilePair(symbols, 3), storage));
            import.Start();
            // The process id is read while the tool runs, so the finally block can still find the
            // process after Close.
            int pid = import.PID;
            try
            {
                // Bounded to 90 seconds; an Error status fails this assertion, and the error list
                // is checked next.
                Assert.Equal(DataImportStatus.Done, (await done.Task.WaitAsync(TimeSpan.FromSeconds(90))).Status);
                Assert.Empty(errors);
            }
            finally
            {
                // closing its input ends the tool
                import.Close();
                // Gives the tool up to 20 seconds to exit after its input is closed, then kills it
                // so no process outlives the test.
                using var process = Process.GetProcessById(pid);
                if (!process.WaitForExit(20_000))
                    process.Kill();
            }

            // Opened by the storage GUID the import targeted, and not through the tool.
            DataStore store = DataStore.CreateStorage(eStoreType.AnalyticsFile, storage, new StorageUpdates());
            store.Connect();
            try
            {
                // Exactly one recording is expected because the storage was new before the import.
                HistoricalRecordingInfo recording = Assert.Single(store.Browse());
                // WriteFilePair wrote three samples, so the indices 0, 1 and 2 give the expected
                // values in order.
                Assert.Equal(Enumerable.Range(0, 3).Select(Expected), ReadBack(store, recording, symbols));
            }
            finally
            {
                store.Disconnect();
            }
        }

        [Fact]
        public async Task MissingSourceFolderEndsWithItsErrorLineAndExitCode()
        {
            string missing = Path.Combine(NewFolder(), "missing");
            // ToolProcesses.Run starts the tool with dotnet and its input closed, and collects its
            // output lines and exit code within 90 seconds.
            var (exitCode, lines) = await ToolProcesses.Run(ASPDefinitions.sDataImportFolder, "TwinCAT.Analytics.StorageProvider.ImportTool",
                "-sourcedatatype", "AnalyticsFile", "-sourcedatapath", missing, "-targetstoretype", "AnalyticsFile",
                "-targetstore", Slave.SlaveProcesses.NewStorage().ToString(), "-topic", "Test/Machine", "-recordingalias", "Machine", "-recordname", "Run");
            // The tool exits with 1 when its source folder is missing.
            Assert.Equal(1, exitCode);
            // Exactly one line starts with "Error: ", and it parses back into the same event args
            // the handler raises.
            DataImportErrorEventArgs error = DataImportErrorEventArgs.Parse(Assert.Single(lines, l => l.StartsWith("Error: ")));
            Assert.Equal(1, error.ErrorCode);
            Assert.Contains(missing, error.ErrorMessage);
            // A line reading exactly "Status: Error|" must appear among the output lines.
            Assert.Contains("Status: Error|", lines);
        }

        [Fact]
        public void NegativeCoordinatesAreReadAsValues()
        {
            var settings = new DataImportSettings();
            // "-33.86" starts with a dash like an option name, yet it must be taken as the
            // latitude, and the "-recordname" after it must still be read.
            settings.FromArguments(new[] { "-location_latitude", "-33.86", "-location_longitude", "-70.66", "-recordname", "Run" });
            Assert.Equal(("-33.86", "-70.66", "Run"), (settings.Location.Latitude, settings.Location.Longitude, settings.RecordName));
        }
    }
}
