using System.Collections.Generic;
using System.IO;
using TwinCAT.Analytics.StorageProvider.Storage.SQLiteHandling;
using Xunit;

namespace TF3520.Tests.Core
{
    public class SQLiteHandlerTests
    {
        /// <summary>A store manager of the shape the stores derive from SQLiteHandler.</summary>
        class RecordStore : SQLiteHandler
        {
            /// <summary>
            /// Call counts tell a freshly created database from a reopened one.
            /// </summary>
            public int Created, Checked;
            public RecordStore(string dir) : base("records", dir) { }
            /// <summary>
            /// ID INTEGER PRIMARY KEY makes ID SQLite's rowid, so each insert gets the next number.
            /// </summary>
            protected override void CreateInitialTables() { Created++; CreateTable("tbl_Record", "ID INTEGER PRIMARY KEY", "Alias TEXT", "Size INTEGER", "Data BLOB"); }
            protected override void CheckTables() => Checked++;
            public long Add(string alias, long size, byte[] data) => Insert("tbl_Record", new() { ("Alias", supportedTypes._string, alias), ("Size", supportedTypes._long, size), ("Data", supportedTypes._byteArr, data) });
            public void Rename(long id, string alias) => Update("tbl_Record", new List<(string, supportedTypes, object)> { ("Alias", supportedTypes._string, alias) }, ("ID", supportedTypes._long, id));
            public (string alias, long size, byte[] data) Get(long id) => SelectFirst_Condition("tbl_Record", new[] { "Alias", "Size", "Data" }, r => ((string)r["Alias"], (long)r["Size"], (byte[])r["Data"]), null, false, ("ID", supportedTypes._long, id));
            public string AliasOf(long id) => Select_String("SELECT Alias FROM tbl_Record WHERE ID = @p", 0, ("@p", supportedTypes._long, id));
        }

        [Fact]
        public void TablesAreCreatedOnceRowsWrittenUpdatedAndReadBack()
        {
            string dir = Path.Combine(AspTestEnvironment.DataDir, "sqlite");
            var store = new RecordStore(dir);
            store.Connect();
            Assert.True(store.DatabaseExists);
            // Insert returns the new row's ID; the next row below gets id + 1.
            long id = store.Add("rec1", 4096, new byte[] { 1, 2, 3 });
            // Null data must read back as an empty array, not as null.
            store.Add("rec2", 1, null);

            var (alias, size, data) = store.Get(id);
            Assert.Equal(("rec1", 4096L), (alias, size));
            Assert.Equal(new byte[] { 1, 2, 3 }, data);
            Assert.Empty(store.Get(id + 1).data); // null is written as the type's default

            store.Rename(id, "renamed");
            // Same name and folder: the second handler finds the file, so it only checks the
            // tables and creates none.
            var reopened = new RecordStore(dir);
            reopened.Connect();
            Assert.Equal((1, 0, 0, 1), (store.Created, store.Checked, reopened.Created, reopened.Checked));
            Assert.Equal("renamed", reopened.AliasOf(id));
            // Update throws when no row has ID 999.
            Assert.Throws<System.Exception>(() => reopened.Rename(999, "x")); // no row updated
        }
    }
}
