using System;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using Xunit;
using static TF3520.Tests.Stores.FileStoreJobs;

namespace TF3520.Tests.Stores
{
    /// <summary>
    /// The PostgreSQL store (027), loaded from out/Service/Storages/PostgreSQL, against the server
    /// .ci/run starts: $TF3520_PG_CONNECTION, by default the database and user .ci/run creates.
    /// The store makes its schema and tables itself.
    /// </summary>
    public class PostgreSQLStoreTests
    {
        static readonly string ConnString = Environment.GetEnvironmentVariable("TF3520_PG_CONNECTION")
            ?? "Host=127.0.0.1;Port=5432;Database=tf3520;Username=tf3520;Password=tf3520";

        [Fact]
        public Task RecordIsWrittenBrowsedReadBackAndDeleted() => StoreJobs.WriteBrowseReadDelete(CreateStore(eStoreType.PostgreSQL, ConnString));

        [Fact]
        public Task StorageChecksPass() => StoreJobs.Checks(CreateStore(eStoreType.PostgreSQL, ConnString));

        [Fact]
        public void WrongPasswordEndsInTheFailedStatus() => StoreJobs.ConnectFails(CreateStore(eStoreType.PostgreSQL, ConnString + ";Password=wrong-password"));
    }
}
