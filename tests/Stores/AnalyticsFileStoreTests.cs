/*
 * Runs the shared jobs of FileStoreJobs on the analytics-file store type. It also imports a
 * .tay/.tas pair of three samples, written in one folder, into a new store made in another folder,
 * then reads the import back.
 */
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.IoT.Communication.Stream;
using Xunit;
using static TF3520.Tests.Stores.FileStoreJobs;

namespace TF3520.Tests.Stores
{
    /// <summary>The analytics-file store (013 with 015), loaded from out/Service/Storages/AnalyticsFile.</summary>
    public class AnalyticsFileStoreTests
    {
        [Fact]
        public void RecordIsWrittenBrowsedReadBackAndDeleted() => WriteBrowseReadDelete(eStoreType.AnalyticsFile);

        [Fact]
        public void CleanupDeletesTheOldestDataFiles() => DeleteOldestDataFiles(eStoreType.AnalyticsFile);

        [Fact]
        public void ChecksWorkOnTheStoreFolderAndAnUncreatableFolderIsReported()
        {
            // ChecksPass and UncreatableFolderIsReported each make their own store in a new
            // folder, so the two share no state.
            ChecksPass(eStoreType.AnalyticsFile);
            UncreatableFolderIsReported(eStoreType.AnalyticsFile);
        }

        [Fact]
        public void AnalyticsFilePairIsImported()
        {
            using TcIoTSymbolStream symbols = Symbols();
            // WriteFilePair returns the folder holding the pair. The store gets a different new
            // folder, so the recording it browses comes only from the import.
            string source = WriteFilePair(symbols, 3);

            DataStore store = CreateStore(eStoreType.AnalyticsFile, NewFolder());
            store.Connect();
            try
            {
                // as the import tool does: a new record from the .tas, filled from the folder
                IDataStorageItem item = NewRecord(store, new TcIoTSymbolStream(File.ReadAllBytes(Path.Combine(source, "Analytics.tas"))));
                // The insert runs as a task. Wait(20_000) returns false after 20 seconds, which
                // fails the test instead of hanging it.
                Assert.True(item.InsertAlyFileData(source, false, CancellationToken.None).Wait(20_000));
                item.Close();

                HistoricalRecordingInfo recording = Assert.Single(store.Browse());
                // Expected turns 0, 1, 2 into (Start, 0.0, 100), (Start+5_000_000, 0.25, 101) and
                // (Start+10_000_000, 0.5, 102), in that order.
                Assert.Equal(Enumerable.Range(0, 3).Select(Expected), ReadBack(store, recording, symbols));
            }
            finally
            {
                // Runs even when an assertion throws, so the store is always disconnected.
                store.Disconnect();
            }
        }
    }
}
