using System;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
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
        const string DevAccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

        static readonly string ConnString = Environment.GetEnvironmentVariable("TF3520_AZURE_CONNECTION")
            ?? $"DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey={DevAccountKey};BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;";

        [Fact]
        public Task RecordIsWrittenBrowsedReadBackAndDeleted() => StoreJobs.WriteBrowseReadDelete(CreateStore(eStoreType.AzureBlob, ConnString));

        /// <summary>The record's samples span the store's time range per blob (1 s) before its first write.</summary>
        [Fact]
        public Task RecordReachingTheTimeRangeBeforeItsFirstWriteIsWrittenAndReadBack() => StoreJobs.WriteBrowseReadDelete(CreateStore(eStoreType.AzureBlob, ConnString, maxDuration: 1));

        [Fact]
        public Task StorageChecksPass() => StoreJobs.Checks(CreateStore(eStoreType.AzureBlob, ConnString));

        [Fact]
        public void WrongAccountKeyEndsInTheErrorStatus() =>
            StoreJobs.ConnectFails(CreateStore(eStoreType.AzureBlob, ConnString.Replace(DevAccountKey, Convert.ToBase64String(new byte[64]))));
    }
}
