using System;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Storage;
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

        /// <summary>
        /// The test rows stay after the delete check's delete (a rule on the test table turns deletes
        /// into nothing), while the table drop succeeds: the delete check fails.
        /// </summary>
        [Fact]
        public async Task DeleteCheckFailsWhenTheTestRowsStay()
        {
            DataStore store = CreateStore(eStoreType.PostgreSQL, ConnString);
            var results = await StoreJobs.Checks(store, () =>
            {
                object manager = store.GetType().GetProperty("storeManager", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(store)!;
                string schema = (string)manager.GetType().GetProperty("Namespace")!.GetValue(manager)!;
                Type connection = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "Npgsql").GetType("Npgsql.NpgsqlConnection")!;
                using var db = (DbConnection)Activator.CreateInstance(connection, ConnString)!;
                db.Open();
                using DbCommand cmd = db.CreateCommand();
                cmd.CommandText = $"CREATE RULE \"KeepTestRows\" AS ON DELETE TO \"{schema}\".\"TestDataTable\" DO INSTEAD NOTHING";
                cmd.ExecuteNonQuery();
            });
            Assert.Equal((0, 0, 2), results);
        }

        [Fact]
        public void WrongPasswordEndsInTheFailedStatus() => StoreJobs.ConnectFails(CreateStore(eStoreType.PostgreSQL, ConnString + ";Password=wrong-password"));
    }
}
