using System.Reflection;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;
using Xunit;

namespace TF3520.Tests.Stores
{
    /// <summary>
    /// The jobs of a store on a server (InfluxDB, IoTDB stand-ins), as the slave runs them: create through
    /// DataStore.CreateStorage from the settings XML, connect, record a two-symbol stream, browse, read back
    /// through DataStorageReader, delete.
    /// </summary>
    static class ServerStoreJobs
    {
        const uint CycleTime = 100_000; // 10 ms in 100 ns ticks
        static readonly long Start = new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc).ToFileTimeUtc();

        /// <summary>The settings class of a store plug-in, loaded from its folder as the scan loads it.</summary>
        public static SlaveSettings_WithType Settings(string folder, string typeName, params object[] ctorArgs)
        {
            string dll = Directory.GetFiles(Path.Combine(ASPDefinitions.sServiceFolder, "Storages", folder), "TwinCAT.Analytics.StorageProvider.StorageSlave.Storages*.dll").Single();
            Type type = Assembly.LoadFrom(dll).GetTypes().Single(t => t.Name == typeName);
            return (SlaveSettings_WithType)Activator.CreateInstance(type, ctorArgs)!;
        }

        /// <summary>The store of the settings, created and connected; status messages are collected.</summary>
        public static DataStore Connect(eStoreType type, SlaveSettings_WithType settings, List<DataStoreStatusMessageEventArgs> messages)
        {
            DataStore store = DataStore.CreateStorage(type, settings.GetSettingsXML(), new StorageUpdates());
            Assert.NotNull(store);
            store.StoreCheckStatusMessage += (s, e) => { lock (messages) messages.Add(e); };
            store.Connect();
            return store;
        }

        public static async Task RecordBrowseReadDelete(DataStore store)
        {
            using var factory = new TcIoTSymbolFactory(null, separateTypeSystemInstance: true);
            factory.AddNewSymbol("MAIN.nCount", TypeCode.Int32);
            factory.AddNewSymbol("MAIN.fSpeed", TypeCode.Double);
            byte[] raw = factory.GetRawBytes(out Guid layout);
            using var symbols = new TcIoTSymbolStream(raw, separateTypeSystemInstance: true);
            TcIoTSymbol count = symbols.Symbols[0], speed = symbols.Symbols[1];
            var desc = new TcIoTStream_Desc { Layout = layout, DataSize = 12, CycleTime = CycleTime, SystemID = Guid.NewGuid() };

            DataStorageItem item = store.InitializeNewStorageItem("Plant/Line", "Line", "Run1", new TcIoTDevice_Desc { SystemIDAlias = "Plant" }, desc, symbols);
            Assert.NotNull(item);
            using (var writer = new TcIoTBinaryStreamSampleWriter(12))
                for (int i = 0; i < 3; i++)
                {
                    writer.Timestamp = Start + i * CycleTime;
                    writer.Write(count, 10 * i - 5);
                    writer.Write(speed, 0.25 * i);
                    writer.Flush();
                    item.BufferStreamData((TcIoTBinaryStreamSample)writer.Sample.Copy());
                }
            await item.WriteToStore();

            HistoricalRecordingInfo recording = Assert.Single(store.Browse());
            Assert.Equal(("Line", "Plant", layout), (recording.Alias, recording.SystemIDAlias, recording.Layout));
            store.GetHeader(recording, out Guid headerLayout, out uint cycleTime, out uint dataSize);
            Assert.Equal((layout, CycleTime, 12u), (headerLayout, cycleTime, dataSize));
            store.GetSymInfo(recording, out byte[] symInfo);
            Assert.Equal(raw, symInfo);
            RecordInfo record = Assert.Single(store.BrowseRecords(recording));
            Assert.Equal(("Run1", Start, Start + 2 * CycleTime), (record.RecordName, record.StartTimestampTicks, record.EndTimestampTicks));

            var read = new List<TcIoTStreamSample>();
            using (var reader = new DataStorageReader(store, Start, Start + 2 * CycleTime, recording, new List<RecordInfo> { record }, new List<TcIoTSymbol>(), SymbolMode.All, layout, false))
            {
                reader.Start(0);
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (!reader.EndOfData && DateTime.UtcNow < deadline)
                    if (await reader.GetStream() is TcIoTStream stream)
                        read.AddRange(stream.StreamSamples);
            }
            Assert.Equal(new[] { Start, Start + CycleTime, Start + 2 * CycleTime }, read.Select(s => s.Timestamp));
            Assert.Equal(new[] { (-5, 0.0), (5, 0.25), (15, 0.5) },
                read.Select(s => (s.GetValue<int>(count.Offset, count.Size, false, 0, 0), s.GetValue<double>(speed.Offset, speed.Size, false, 0, 0))));

            store.DeleteHistoricalRecording(recording);
            Assert.Empty(store.Browse());
            Assert.Empty(store.BrowseRecords(recording));
        }

        /// <summary>The store checks in the order the check tool runs them: write, read back, delete (0 is success).</summary>
        public static async Task Checks(DataStore store)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            Assert.Equal(0, await store.CanWrite(cts.Token));
            Assert.Equal(0, await store.CanRead(cts.Token));
            Assert.Equal(0, await store.CanDelete(cts.Token));
        }
    }
}
