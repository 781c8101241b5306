using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.File;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;
using Xunit;

namespace TF3520.Tests.Stores
{
    /// <summary>
    /// The jobs the service and the storage slave run on a file store (analytics file, CSV): the
    /// store is made from its settings plug-in and DataStore.CreateStorage, a record is written as
    /// the recorder writes it and read back through DataStorageReader as the historical streams
    /// read it. The stream has two symbols, MAIN.fValue (LREAL) and MAIN.nCount (DINT).
    /// </summary>
    static class FileStoreJobs
    {
        internal const long CycleTime = 5_000_000; // 0.5 s in 100 ns ticks
        internal static readonly long Start = new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc).ToFileTimeUtc();

        internal static string NewFolder() => Path.Combine(Core.AspTestEnvironment.DataDir, "store-" + Guid.NewGuid().ToString("N"));

        /// <summary>As the service migrates a storage setting and the slave creates the store from the settings XML.</summary>
        internal static DataStore CreateStore(eStoreType type, string folder, int maxDuration = 120)
        {
            var settings = SlaveSettings.CreateTypespecificSlaveSettings_ByNonSpecificSettings(
                new StorageSetting_V2 { StoreType = type, StorageConnString = folder, MaxDuration = maxDuration });
            Assert.NotNull(settings);
            DataStore store = DataStore.CreateStorage(type, settings.GetSettingsXML(), new StorageUpdates());
            Assert.Equal(type, store.StoreType);
            return store;
        }

        internal static TcIoTSymbolStream Symbols()
        {
            using var factory = new TcIoTSymbolFactory(null, separateTypeSystemInstance: true);
            factory.AddNewSymbol("MAIN.fValue", TypeCode.Double);
            factory.AddNewSymbol("MAIN.nCount", TypeCode.Int32);
            return new TcIoTSymbolStream(factory.GetRawBytes(out _), separateTypeSystemInstance: true);
        }

        internal static (long, double, int) Expected(int i) => (Start + i * CycleTime, 0.25 * i, 100 + i);

        internal static TcIoTBinaryStreamSample Sample(TcIoTSymbolStream symbols, int i)
        {
            using var writer = new TcIoTBinaryStreamSampleWriter(12);
            writer.Timestamp = Expected(i).Item1;
            writer.Write(symbols.Symbols[0], Expected(i).Item2);
            writer.Write(symbols.Symbols[1], Expected(i).Item3);
            writer.Flush();
            return (TcIoTBinaryStreamSample)writer.Sample.Copy();
        }

        /// <summary>A new record item, as the recorder opens it for an incoming stream.</summary>
        internal static IDataStorageItem NewRecord(DataStore store, TcIoTSymbolStream symbols)
        {
            var desc = new TcIoTStream_Desc { SystemID = Guid.NewGuid(), CycleTime = CycleTime, DataSize = 12, Source = "", StreamType = "plc" };
            IDataStorageItem item = store.InitializeNewStorageItem("Test/Machine", "Machine", "Run", new TcIoTDevice_Desc { SystemIDAlias = "" }, desc, symbols);
            Assert.NotNull(item);
            return item;
        }

        /// <summary>Records the samples 0..count-1 as the recorder does: buffered, written, closed.</summary>
        internal static void Record(DataStore store, TcIoTSymbolStream symbols, int count)
        {
            IDataStorageItem item = NewRecord(store, symbols);
            for (int i = 0; i < count; i++)
            {
                item.BufferStreamData(Sample(symbols, i));
                if (i % 2 == 1)
                    Assert.True(item.WriteToStore().Wait(10_000));
            }
            Assert.True(item.WriteToStore().Wait(10_000));
            item.Close();
        }

        /// <summary>The recording's samples as (timestamp, fValue, nCount), read as a historical stream reads them, from the start or from a given time.</summary>
        internal static List<(long, double, int)> ReadBack(DataStore store, HistoricalRecordingInfo recording, TcIoTSymbolStream symbols, long? from = null)
        {
            store.GetHeader(recording, out Guid layout, out uint cycleTime, out uint dataSize);
            Assert.Equal((symbols.Header.Hash, (uint)CycleTime, 12u), (layout, cycleTime, dataSize));
            List<RecordInfo> records = store.BrowseRecords(recording);
            var read = new List<(long, double, int)>();
            using var reader = new DataStorageReader(store, from ?? records.Min(r => r.StartTimestampTicks), records.Max(r => r.EndTimestampTicks),
                recording, records, symbols.Symbols.Cast<TcIoTSymbol>().ToList(), SymbolMode.All, layout, false);
            reader.Start(0);
            DateTime until = DateTime.UtcNow.AddSeconds(20);
            while (!reader.EndOfData && DateTime.UtcNow < until)
            {
                if (reader.GetStream().Result is TcIoTBinaryStream stream)
                    read.AddRange(stream.GetBinaryStreamSamples().Select(s => (s.Timestamp, s.GetValue<double>(0, 8), s.GetValue<int>(8, 4))));
            }
            return read;
        }

        /// <summary>A .tay/.tas pair of the samples 0..count-1, as 039's file writer writes it; its folder.</summary>
        internal static string WriteFilePair(TcIoTSymbolStream symbols, int count)
        {
            using var fileWriter = new TcIoTFileWriter(NewFolder(), symbols);
            var header = new TcIoTBinaryStreamHeader(1, 1, 12, TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_None,
                TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags.HeadTimeStamp | TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags.SampleTimeStamp,
                (uint)CycleTime, symbols.Header.Hash, Start);
            using var dataWriter = fileWriter.CreateDataFileCompressWriter(header);
            for (int i = 0; i < count; i++)
                dataWriter.Write(Sample(symbols, i));
            dataWriter.Flush();
            return fileWriter.Folder;
        }

        /// <summary>
        /// A record written as the recorder writes it, browsed, read back whole and from the last
        /// sample of its first flushed block (samples 0-1), and deleted with its folder.
        /// </summary>
        internal static void WriteBrowseReadDelete(eStoreType type)
        {
            DataStore store = CreateStore(type, NewFolder());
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

        /// <summary>Cleanup by time and by size deletes the oldest data files (one a second: samples 0-1, 2-3, 4-5).</summary>
        internal static void DeleteOldestDataFiles(eStoreType type)
        {
            DataStore store = CreateStore(type, NewFolder(), maxDuration: 1);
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

        /// <summary>The CanWrite/CanRead/CanDelete checks of the storage check tool on the store folder, in their order.</summary>
        internal static void ChecksPass(eStoreType type)
        {
            DataStore store = CreateStore(type, NewFolder());
            store.Connect();
            try
            {
                Assert.Equal(0, store.CanWrite(CancellationToken.None).Result);
                Assert.Equal(0, store.CanRead(CancellationToken.None).Result);
                Assert.Equal(0, store.CanDelete(CancellationToken.None).Result);
                Assert.Equal(2, store.CanRead(CancellationToken.None).Result);
            }
            finally
            {
                store.Disconnect();
            }
        }

        /// <summary>
        /// A store folder below a file cannot be created: Connect ends in the error status the
        /// store reports, and the store waits for the connection; the write check reports an error.
        /// </summary>
        internal static void UncreatableFolderIsReported(eStoreType type)
        {
            string blocker = NewFolder();
            File.WriteAllText(blocker, "a file, not a folder");
            DataStore store = CreateStore(type, Path.Combine(blocker, "store"));
            var statuses = new List<DataStoreCheckStatus>();
            store.StoreCheckStatusMessage += (s, e) => statuses.Add(e.Status);
            try
            {
                store.Connect();
                Assert.Equal(eStorageStatus.WaitingForConnection, store.StorageStatus);
                Assert.Contains(DataStoreCheckStatus.Error, statuses);
                Assert.Equal(1, store.CanWrite(CancellationToken.None).Result);
            }
            finally
            {
                store.Disconnect();
            }
        }
    }
}
