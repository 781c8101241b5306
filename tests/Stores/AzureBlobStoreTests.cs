using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Storage;
using Xunit;

namespace TF3520.Tests.Stores
{
    /// <summary>
    /// The Azure blob store (045) against the azurite that .ci/run starts: $TF3520_AZURE_CONNECTION,
    /// by default azurite's development account on 127.0.0.1:10000. Its SQLite catalogue lies in
    /// the test data folder.
    /// </summary>
    public class AzureBlobStoreTests
    {
        const string DevAccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

        static readonly string ConnString = Environment.GetEnvironmentVariable("TF3520_AZURE_CONNECTION")
            ?? $"DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey={DevAccountKey};BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;";

        static DataStore Create(string connString, List<DataStoreStatusMessageEventArgs> messages = null) =>
            StoreJobs.Create(eStoreType.AzureBlob, connString, messages ?? new List<DataStoreStatusMessageEventArgs>());

        [Fact]
        public Task RecordIsWrittenBrowsedReadBackAndDeleted() => StoreJobs.WriteBrowseReadDelete(Create(ConnString));

        [Fact]
        public Task StorageChecksPass() => StoreJobs.Checks(Create(ConnString));

        [Fact]
        public void WrongAccountKeyEndsInTheErrorStatus()
        {
            var messages = new List<DataStoreStatusMessageEventArgs>();
            string wrongKey = Convert.ToBase64String(new byte[64]);
            StoreJobs.ConnectFails(Create(ConnString.Replace(DevAccountKey, wrongKey), messages), messages);
        }
    }
}
