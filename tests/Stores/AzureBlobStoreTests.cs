/*
 * Runs the Azure blob store against the account in $TF3520_AZURE_CONNECTION, or against the local
 * development endpoint. Simple tests go through StoreJobs with stores from
 * FileStoreJobs.CreateStore. The rescan tests put blobs into a container and then connect a store
 * with a new StorageGUID, and that store builds its catalogue from the blobs. Azure.Storage.Blobs
 * is loaded by reflection from the store's folder under the service folder, and it is used to
 * write older-layout blobs directly and to delete each test's container afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;
using Xunit;
using static TF3520.Tests.Stores.FileStoreJobs;

namespace TF3520.Tests.Stores
{
    /// <summary>
    /// The Azure blob store (045), loaded from out/Service/Storages/AzureBlob, against the azurite
    /// .ci/run starts: $TF3520_AZURE_CONNECTION, by default azurite's development account on
    /// 127.0.0.1:10000. Its SQLite catalogue lies in the test data folder.
    /// </summary>
    public class AzureBlobStoreTests
    {
        /// <summary>
        /// The key is kept as a constant so the wrong-key test can replace exactly this part of the
        /// connection string.
        /// </summary>
        const string DevAccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

        /// <summary>
        /// The environment variable, when set, takes precedence over the built-in development
        /// connection string.
        /// </summary>
        static readonly string ConnString = Environment.GetEnvironmentVariable("TF3520_AZURE_CONNECTION")
            ?? $"DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey={DevAccountKey};BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;";

        /// <summary>
        /// Runs the default time range per blob.
        /// </summary>
        [Fact]
        public Task RecordIsWrittenBrowsedReadBackAndDeleted() => StoreJobs.WriteBrowseReadDelete(CreateStore(eStoreType.AzureBlob, ConnString));

        /// <summary>The record's samples span the store's time range per blob (1 s) before its first write.</summary>
        [Fact]
        public Task RecordReachingTheTimeRangeBeforeItsFirstWriteIsWrittenAndReadBack() => StoreJobs.WriteBrowseReadDelete(CreateStore(eStoreType.AzureBlob, ConnString, maxDuration: 1));

        /// <summary>
        /// Runs StoreJobs.Checks on a freshly created store.
        /// </summary>
        [Fact]
        public Task StorageChecksPass() => StoreJobs.Checks(CreateStore(eStoreType.AzureBlob, ConnString));

        /// <summary>
        /// Only the account key is replaced, so the endpoint and account name stay valid and the
        /// error comes from authentication.
        /// </summary>
        [Fact]
        public void WrongAccountKeyEndsInTheErrorStatus() =>
            StoreJobs.ConnectFails(CreateStore(eStoreType.AzureBlob, ConnString.Replace(DevAccountKey, Convert.ToBase64String(new byte[64]))));

        /// <summary>An event recording, taken in by the rescan of a new catalogue, stays an event recording of its logger stream type.</summary>
        [Fact]
        public void RescanKeepsTheStreamTypeOfAnEventRecording()
        {
            // A container name unique to this run keeps the test apart from others on the same
            // account.
            string containerName = "evt" + Guid.NewGuid().ToString("N");
            // Every call gives the store a new StorageGUID, so the second store starts with a new
            // catalogue on the same container.
            DataStore NewStore()
            {
                var settings = StoreJobs.Settings("AzureBlob", "AzureStorageSettings", containerName, ConnString, SecurityProtocolType.Tls12);
                settings.StorageInfos.StorageGUID = Guid.NewGuid();
                DataStore store = StoreJobs.Create(eStoreType.AzureBlob, settings);
                store.Connect(true, "test store");
                return store;
            }
            // The item is created with IsEvtBsdStream true and StreamType plc, then closed without
            // any sample written, and the writer disconnects.
            DataStore writer = NewStore();
            using (TcIoTSymbolStream symbols = Symbols())
                writer.InitializeNewStorageItem("Test/Machine", "Machine", "Run", new TcIoTDevice_Desc(),
                    new TcIoTStream_Desc { SystemID = Guid.NewGuid(), CycleTime = CycleTime, DataSize = 12, IsEvtBsdStream = true, StreamType = "plc" }, symbols).Close();
            writer.Disconnect();

            DataStore rescanned = NewStore();
            try
            {
                HistoricalRecordingInfo recording = null;
                // Browse is polled for up to 20 seconds until the rescan lists a recording.
                Assert.True(SpinWait.SpinUntil(() => (recording = rescanned.Browse().FirstOrDefault()) != null, TimeSpan.FromSeconds(20)));
                Assert.Equal((HistoricalRecordingInfo.RecordingStreamType.EventbasedStream, "plc"), (recording.StreamType, recording.LoggerStreamType));
            }
            finally
            {
                // The store is disconnected before its container is deleted.
                rescanned.Disconnect();
                // The SDK is loaded from the store's own folder, and deleting the container
                // removes all of its blobs.
                Type clientType = Assembly.LoadFrom(Path.Combine(ASPDefinitions.sServiceFolder, "Storages", "AzureBlob", "Azure.Storage.Blobs.dll")).GetType("Azure.Storage.Blobs.BlobContainerClient")!;
                ((dynamic)Activator.CreateInstance(clientType, ConnString, containerName)!).Delete();
            }
        }

        /// <summary>
        /// A record of the older layout (symInfo beside record1/data0..data2), taken in by the rescan of a
        /// new catalogue: it spans its data blobs, and cutting it to size deletes the older ones and keeps the newest.
        /// </summary>
        [Fact]
        public void OldLayoutRecordIsCutToSize()
        {
            string containerName = "old" + Guid.NewGuid().ToString("N");
            var settings = StoreJobs.Settings("AzureBlob", "AzureStorageSettings", containerName, ConnString, SecurityProtocolType.Tls12);
            settings.StorageInfos.StorageGUID = Guid.NewGuid();
            Type clientType = Assembly.LoadFrom(Path.Combine(ASPDefinitions.sServiceFolder, "Storages", "AzureBlob", "Azure.Storage.Blobs.dll")).GetType("Azure.Storage.Blobs.BlobContainerClient")!;
            dynamic container = Activator.CreateInstance(clientType, ConnString, containerName)!;
            container.CreateIfNotExists();
            // Each blob holds 2048 zero bytes, and its metadata is what the rescan reads.
            void Upload(string name, Dictionary<string, string> metadata)
            {
                dynamic blob = container.GetBlobClient(name);
                blob.Upload(new MemoryStream(new byte[2048]));
                blob.SetMetadata(metadata);
            }
            // symInfo carries the stream description of the recording that sits beside record1.
            Upload("plant/machine/symInfo", new() { ["topic"] = "Test/Machine", ["systemID"] = Guid.NewGuid().ToString(), ["layout"] = Guid.NewGuid().ToString(),
                ["alias"] = "Machine", ["cycleTime"] = CycleTime.ToString(), ["dataSize"] = "12" });
            string[] data = Enumerable.Range(0, 3).Select(i => $"plant/machine/record1/data{i}").ToArray();
            // Blob data{i} spans Expected(2i) to Expected(2i+1): data0 covers 0 to 1, data1 covers
            // 2 to 3 and data2 covers 4 to 5.
            for (int i = 0; i < 3; i++)
                Upload(data[i], new() { ["StartTimestamp"] = Expected(2 * i).Item1.ToString(), ["EndTimestamp"] = Expected(2 * i + 1).Item1.ToString() });

            DataStore store = StoreJobs.Create(eStoreType.AzureBlob, settings);
            store.Connect(true, "test store");
            try
            {
                RecordInfo record = null;
                Assert.True(SpinWait.SpinUntil(() => (record = store.Browse().SelectMany(store.BrowseRecords).FirstOrDefault()) != null, TimeSpan.FromSeconds(20)));
                // The record spans from data0's start, Expected(0), to data2's end, Expected(5).
                Assert.Equal((Expected(0).Item1, Expected(5).Item1), (record.StartTimestampTicks, record.EndTimestampTicks));
                Assert.True(store.InitializeExistingStorageItem(record).DeleteDataDataBased(0, out _));
                // After the cut, data0 and data1 no longer exist and only data2 remains.
                Assert.Equal(new[] { false, false, true }, data.Select(name => (bool)container.GetBlobClient(name).Exists().Value));
            }
            finally
            {
                // The store disconnects first, then the container and its blobs are deleted.
                store.Disconnect();
                container.Delete();
            }
        }
    }
}
