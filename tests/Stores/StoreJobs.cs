using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;
using Xunit;
using static TF3520.Tests.Stores.FileStoreJobs;

namespace TF3520.Tests.Stores
{
    /// <summary>
    /// The jobs of a store on a server (PostgreSQL, Azure blob, MS SQL, the InfluxDB and IoTDB
    /// stand-ins), on FileStoreJobs' stream: a database or container may outlive a test run, so
    /// each record gets an alias of its own.
    /// </summary>
    static class StoreJobs
    {
        /// <summary>The settings class of a store plug-in, loaded from its folder as the scan loads it.</summary>
        public static SlaveSettings_WithType Settings(string folder, string typeName, params object[] ctorArgs)
        {
            string dll = Directory.GetFiles(Path.Combine(ASPDefinitions.sServiceFolder, "Storages", folder), "TwinCAT.Analytics.StorageProvider.StorageSlave.Storages*.dll").Single();
            Type type = Assembly.LoadFrom(dll).GetTypes().Single(t => t.Name == typeName);
            return (SlaveSettings_WithType)Activator.CreateInstance(type, ctorArgs)!;
        }

        /// <summary>The store of the settings, as the slave creates it from the settings XML.</summary>
        public static DataStore Create(eStoreType type, SlaveSettings_WithType settings)
        {
            DataStore store = DataStore.CreateStorage(type, settings.GetSettingsXML(), new StorageUpdates());
            Assert.NotNull(store);
            return store;
        }

        public static async Task WriteBrowseReadDelete(DataStore store)
        {
            store.Connect(true, "test store");
            try
            {
                Assert.Equal(eStorageStatus.Connected, store.StorageStatus);
                using TcIoTSymbolStream symbols = Symbols();
                string alias = "Machine" + Guid.NewGuid().ToString("N")[..8];
                var desc = new TcIoTStream_Desc { SystemID = Guid.NewGuid(), Layout = symbols.Header.Hash, CycleTime = CycleTime, DataSize = 12 };
                DataStorageItem item = store.InitializeNewStorageItem("Test/Machine", alias, "Run", new TcIoTDevice_Desc(), desc, symbols);
                Assert.NotNull(item);
                for (int i = 0; i < 3; i++)
                    item.BufferStreamData(Sample(symbols, i));
                await item.WriteToStore();
                item.Close();

                HistoricalRecordingInfo recording = Assert.Single(store.Browse(), r => r.Alias == alias);
                RecordInfo record = Assert.Single(store.BrowseRecords(recording));
                Assert.Equal(("Run", Start, Expected(2).Item1), (record.RecordName, record.StartTimestampTicks, record.EndTimestampTicks));
                store.GetSymInfo(recording, out byte[] symInfo);
                Assert.Equal(symbols.GetRawBuffer(), symInfo);
                Assert.Equal(Enumerable.Range(0, 3).Select(Expected), ReadBack(store, recording, symbols));

                Assert.True(store.DeleteRecord(record.RecordID));
                store.DeleteHistoricalRecording(recording);
                Assert.DoesNotContain(store.Browse(), r => r.Alias == alias);
            }
            finally { store.Disconnect(); }
        }

        /// <summary>
        /// The storage check's CanWrite, CanRead, CanDelete, in their order. Their test table or
        /// container has a fixed name on a server that other test runs on this machine share, so
        /// one run at a time checks a store type (a lock file in the temp folder).
        /// </summary>
        public static async Task Checks(DataStore store) => Assert.Equal((0, 0, 0), await Checks(store, () => { }));

        /// <summary>The results of CanWrite, CanRead, CanDelete, with a step on the server before CanDelete.</summary>
        public static async Task<(int, int, int)> Checks(DataStore store, Action beforeDelete)
        {
            using FileStream runLock = await LockAcrossRuns(Path.Combine(Path.GetTempPath(), $"tf3520-checks-{store.StoreType}.lock"));
            store.Connect(true, "test store");
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                int write = await store.CanWrite(cts.Token), read = await store.CanRead(cts.Token);
                beforeDelete();
                return (write, read, await store.CanDelete(cts.Token));
            }
            finally { store.Disconnect(); }
        }

        static async Task<FileStream> LockAcrossRuns(string path)
        {
            for (DateTime until = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(50))
                try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (DateTime.UtcNow < until) { }
        }

        /// <summary>
        /// Connecting with wrong settings ends in the store's failure status (it retries until
        /// disconnected); the status messages of the connect.
        /// </summary>
        public static List<DataStoreStatusMessageEventArgs> ConnectFails(DataStore store)
        {
            var messages = new List<DataStoreStatusMessageEventArgs>();
            store.StoreCheckStatusMessage += (s, e) => { lock (messages) messages.Add(e); };
            store.Connect(false, "wrong store");
            try
            {
                Assert.Equal(eStorageStatus.WaitingForConnection, store.StorageStatus);
                lock (messages)
                    Assert.Contains(messages, m => m.Status is DataStoreCheckStatus.Failed or DataStoreCheckStatus.Error);
            }
            finally { store.Disconnect(); }
            lock (messages)
                return messages.ToList();
        }
    }
}
