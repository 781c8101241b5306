using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.IoT.Communication.Stream;
using Xunit;
using static TF3520.Tests.Stores.FileStoreJobs;

namespace TF3520.Tests.Stores
{
    /// <summary>The CSV store (017 with 015), loaded from out/Service/Storages/CSV.</summary>
    public class CsvStoreTests
    {
        [Fact]
        public void RecordIsWrittenBrowsedReadBackAndDeleted()
        {
            DataStore store = CreateStore(eStoreType.CSVFile, NewFolder());
            store.Connect();
            try
            {
                Assert.Equal(eStorageStatus.Connected, store.StorageStatus);
                using TcIoTSymbolStream symbols = Symbols();
                Record(store, symbols, 4);

                HistoricalRecordingInfo recording = Assert.Single(store.Browse());
                Assert.Equal(("Machine", "Test/Machine"), (recording.Alias, recording.Topic));
                RecordInfo record = Assert.Single(store.BrowseRecords(recording));
                Assert.Equal(("Run", Start, Expected(3).Item1), (record.RecordName, record.StartTimestampTicks, record.EndTimestampTicks));
                store.GetSymInfo(recording, out byte[] symInfo);
                Assert.Equal(symbols.GetRawBuffer(), symInfo);
                Assert.Equal(Enumerable.Range(0, 4).Select(Expected), ReadBack(store, recording, symbols));
                // from the last sample of a flushed block (the first block holds samples 0-1) of the closed file
                Assert.Equal(Enumerable.Range(1, 3).Select(Expected), ReadBack(store, recording, symbols, Expected(1).Item1));

                string storagePath = (string)store.GetStorageSpecificInfo(recording).ToDictionary()["Storage Path"];
                Assert.True(Directory.Exists(storagePath));
                store.DeleteHistoricalRecording(recording);
                Assert.Empty(store.Browse());
                Assert.False(Directory.Exists(storagePath));
            }
            finally
            {
                store.Disconnect();
            }
        }

        [Fact]
        public void CleanupDeletesTheOldestDataFiles()
        {
            // one data file a second: samples 0-1, 2-3, 4-5
            DataStore store = CreateStore(eStoreType.CSVFile, NewFolder(), maxDuration: 1);
            store.Connect();
            try
            {
                Assert.True(store.CheckCleanupSupport(CleanupMode.TimeBased) && store.CheckCleanupSupport(CleanupMode.DataBased));
                using TcIoTSymbolStream symbols = Symbols();
                Record(store, symbols, 6);
                HistoricalRecordingInfo recording = Assert.Single(store.Browse());

                DataStorageItem item = store.InitializeExistingStorageItem(Assert.Single(store.BrowseRecords(recording)));
                Assert.Equal((Start, Expected(5).Item1), (item.RecInfo_Status.StartTimestampTicks, item.RecInfo_Status.EndTimestampTicks));
                Assert.True(item.DeleteDataTimeBased(Expected(2).Item1, out DateTime remainingFrom));
                Assert.Equal(DateTime.FromFileTime(Expected(2).Item1), remainingFrom);
                Assert.Equal(Expected(2).Item1, item.RecInfo_Status.StartTimestampTicks);

                // size 0: all but the newest file go
                Assert.True(item.DeleteDataDataBased(0, out remainingFrom));
                Assert.Equal(DateTime.FromFileTime(Expected(4).Item1), remainingFrom);
                Assert.Equal(new[] { Expected(4), Expected(5) }, ReadBack(store, recording, symbols));

                Assert.False(item.DeleteDataTimeBased(Start, out _));
                Assert.True(item.DeleteDataTimeBased(Expected(6).Item1, out remainingFrom));
                Assert.Equal(DateTime.MinValue, remainingFrom);
            }
            finally
            {
                store.Disconnect();
            }
        }

        [Fact]
        public void ChecksWorkOnTheStoreFolderAndAnUncreatableFolderIsReported()
        {
            DataStore store = CreateStore(eStoreType.CSVFile, NewFolder());
            store.Connect();
            try
            {
                ChecksPass(store);
            }
            finally
            {
                store.Disconnect();
            }
            UncreatableFolderIsReported(eStoreType.CSVFile);
        }
    }
}
