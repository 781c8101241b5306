using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using Xunit;
using static TF3520.Tests.Stores.FileStoreJobs;

namespace TF3520.Tests.Stores
{
    /// <summary>The CSV store (017 with 015), loaded from out/Service/Storages/CSV; its checks are 004's folder checks, tested on the analytics-file store.</summary>
    public class CsvStoreTests
    {
        [Fact]
        public void RecordIsWrittenBrowsedReadBackAndDeleted() => WriteBrowseReadDelete(eStoreType.CSVFile);

        [Fact]
        public void CleanupDeletesTheOldestDataFiles() => DeleteOldestDataFiles(eStoreType.CSVFile);

        [Fact]
        public void AnUncreatableFolderIsReported() => UncreatableFolderIsReported(eStoreType.CSVFile);
    }
}
