using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;
using Xunit;

namespace TF3520.Tests.Stores
{
    /// <summary>
    /// The jobs of a store plug-in as the programs run them: created from the service's storage
    /// settings through DataStore.CreateStorage, connected, a record of a two-symbol stream written
    /// as the recorder does, browsed, read back through a DataStorageReader as a historical stream
    /// is, deleted; and the storage check's CanWrite, CanRead, CanDelete.
    /// </summary>
    static class StoreJobs
    {
        const uint CycleTime = 100_000; // 10 ms in 100 ns ticks
        static readonly long Start = new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc).ToFileTimeUtc();

        /// <summary>As the service turns a storage setting into the XML it hands the slave.</summary>
        public static DataStore Create(eStoreType type, string connString, List<DataStoreStatusMessageEventArgs> messages)
        {
            var settings = SlaveSettings.CreateTypespecificSlaveSettings_ByNonSpecificSettings(new StorageSetting_V2 { StoreType = type, StorageConnString = connString, MaxDuration = 600 });
            Assert.NotNull(settings);
            DataStore store = DataStore.CreateStorage(type, settings.GetSettingsXML(), new StorageUpdates());
            Assert.Equal(type, store.StoreType);
            store.StoreCheckStatusMessage += (s, e) => { lock (messages) messages.Add(e); };
            return store;
        }

        public static async Task WriteBrowseReadDelete(DataStore store)
        {
            store.Connect(true, "test store");
            Assert.Equal(eStorageStatus.Connected, store.StorageStatus);

            byte[] raw;
            Guid layout;
            using (var factory = new TcIoTSymbolFactory(null, separateTypeSystemInstance: true))
            {
                factory.AddNewSymbol("MAIN.fSpeed", TypeCode.Double);
                factory.AddNewSymbol("MAIN.nCount", TypeCode.Int32);
                raw = factory.GetRawBytes(out layout);
            }
            using var symbols = new TcIoTSymbolStream(raw, separateTypeSystemInstance: true);
            TcIoTSymbol speed = symbols.Symbols[0], count = symbols.Symbols[1];
            string alias = "Machine" + Guid.NewGuid().ToString("N")[..8];
            var desc = new TcIoTStream_Desc { SystemID = Guid.NewGuid(), CycleTime = CycleTime, DataSize = 12 };

            DataStorageItem item = store.InitializeNewStorageItem("Machine/Stream", alias, "Run1", new TcIoTDevice_Desc(), desc, symbols);
            Assert.NotNull(item);
            var expected = Enumerable.Range(0, 3).Select(i => (Start + i * CycleTime, 0.5 * i, 100 + i)).ToList();
            foreach (var (time, fSpeed, nCount) in expected)
            {
                using var writer = new TcIoTBinaryStreamSampleWriter(12);
                writer.Timestamp = time;
                writer.Write(speed, fSpeed);
                writer.Write(count, nCount);
                writer.Flush();
                item.BufferStreamData(writer.Sample);
            }
            await item.WriteToStore();
            item.Close();

            HistoricalRecordingInfo recording = Assert.Single(store.Browse(), r => r.Alias == alias);
            RecordInfo record = Assert.Single(store.BrowseRecords(recording));
            Assert.Equal((Start, Start + 2 * CycleTime), (record.StartTimestampTicks, record.EndTimestampTicks));
            store.GetHeader(recording, out Guid readLayout, out uint readCycle, out uint readSize);
            Assert.Equal((layout, CycleTime, 12u), (readLayout, readCycle, readSize));
            store.GetSymInfo(recording, out byte[] symInfo);
            Assert.Equal(raw, symInfo);

            using (var reader = new DataStorageReader(store, Start, Start + 2 * CycleTime, recording, new List<RecordInfo> { record }, new List<TcIoTSymbol>(), SymbolMode.All, layout, false))
            {
                reader.Start(0);
                var read = new List<(long, double, int)>();
                var until = DateTime.UtcNow.AddSeconds(30);
                while (!reader.EndOfData && DateTime.UtcNow < until)
                    if (await reader.GetData() is { Length: > 0 } data)
                        read.AddRange(new TcIoTBinaryStream(data).StreamSamples.Select(s => (s.Timestamp, s.GetValue<double>(speed), s.GetValue<int>(count))));
                Assert.Equal(expected, read);
            }

            Assert.True(store.DeleteRecord(record.RecordID));
            store.DeleteHistoricalRecording(recording);
            Assert.DoesNotContain(store.Browse(), r => r.Alias == alias);
            store.Disconnect();
        }

        public static async Task Checks(DataStore store)
        {
            store.Connect(true, "test store");
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            Assert.Equal((0, 0, 0), (await store.CanWrite(cts.Token), await store.CanRead(cts.Token), await store.CanDelete(cts.Token)));
            store.Disconnect();
        }

        /// <summary>Connecting with wrong settings ends in the store's failure status, and retries until disconnected.</summary>
        public static void ConnectFails(DataStore store, List<DataStoreStatusMessageEventArgs> messages)
        {
            store.Connect(false, "wrong store");
            try
            {
                Assert.Equal(eStorageStatus.WaitingForConnection, store.StorageStatus);
                lock (messages)
                    Assert.Contains(messages, m => m.Status is DataStoreCheckStatus.Failed or DataStoreCheckStatus.Error);
            }
            finally { store.Disconnect(); }
        }
    }
}
