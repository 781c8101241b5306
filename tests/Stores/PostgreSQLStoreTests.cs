using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Storage;
using Xunit;

namespace TF3520.Tests.Stores
{
    /// <summary>
    /// The PostgreSQL store (027) against the server .ci/run starts: $TF3520_PG_CONNECTION, by
    /// default the database and user .ci/run creates. The store makes its schema and tables itself.
    /// </summary>
    public class PostgreSQLStoreTests
    {
        static readonly string ConnString = Environment.GetEnvironmentVariable("TF3520_PG_CONNECTION")
            ?? "Host=127.0.0.1;Port=5432;Database=tf3520;Username=tf3520;Password=tf3520";

        static DataStore Create(string connString, List<DataStoreStatusMessageEventArgs> messages = null) =>
            StoreJobs.Create(eStoreType.PostgreSQL, connString, messages ?? new List<DataStoreStatusMessageEventArgs>());

        [Fact]
        public Task RecordIsWrittenBrowsedReadBackAndDeleted() => StoreJobs.WriteBrowseReadDelete(Create(ConnString));

        [Fact]
        public Task StorageChecksPass() => StoreJobs.Checks(Create(ConnString));

        [Fact]
        public void WrongPasswordEndsInTheFailedStatus()
        {
            var messages = new List<DataStoreStatusMessageEventArgs>();
            StoreJobs.ConnectFails(Create(ConnString + ";Password=wrong-password", messages), messages);
        }
    }
}
