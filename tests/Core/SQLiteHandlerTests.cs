/*
 * Exercises the SQLite store base class through a small subclass that creates one table and counts
 * how often its create and check hooks run. It writes, updates and reads rows, then opens a second
 * instance on the same folder to see the data persist. Two more tests use the storage handler's
 * mapping store, each in a fresh folder. They check that mapping the same recording twice returns
 * the same id and keeps a single row, and that a second mapping with a new storage number keeps
 * that number and the stored alias.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TwinCAT.Analytics.StorageProvider.Storage.SQLiteHandling;
using TwinCAT.Analytics.StorageProvider.StorageHandler.Helper;
using static TwinCAT.Analytics.StorageProvider.Info.HistoricalRecordingInfo;
using Xunit;

namespace TF3520.Tests.Core
{
    public class SQLiteHandlerTests
    {
        /// <summary>A store manager of the shape the stores derive from SQLiteHandler.</summary>
        class RecordStore : SQLiteHandler
        {
            /// <summary>
            /// Count the hook calls: the first Connect on an empty folder creates the tables, and a
            /// later one on the same folder only checks them.
            /// </summary>
            public int Created, Checked;
            public RecordStore(string dir) : base("records", dir) { }
            protected override void CreateInitialTables() { Created++; CreateTable("tbl_Record", "ID INTEGER PRIMARY KEY", "Alias TEXT", "Size INTEGER", "Data BLOB"); }
            protected override void CheckTables() => Checked++;
            /// <summary>
            /// Each value is passed with its column name and type; Insert returns the id of the new
            /// row.
            /// </summary>
            public long Add(string alias, long size, byte[] data) => Insert("tbl_Record", new() { ("Alias", supportedTypes._string, alias), ("Size", supportedTypes._long, size), ("Data", supportedTypes._byteArr, data) });
            public void Rename(long id, string alias) => Update("tbl_Record", new List<(string, supportedTypes, object)> { ("Alias", supportedTypes._string, alias) }, ("ID", supportedTypes._long, id));
            /// <summary>
            /// Columns are read by name and cast; a row written with null data comes back with an
            /// empty array, the default of the type, as the test expects.
            /// </summary>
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
            long id = store.Add("rec1", 4096, new byte[] { 1, 2, 3 });
            store.Add("rec2", 1, null);

            var (alias, size, data) = store.Get(id);
            Assert.Equal(("rec1", 4096L), (alias, size));
            Assert.Equal(new byte[] { 1, 2, 3 }, data);
            // id + 1 is rec2, the row added right after rec1 with null data.
            Assert.Empty(store.Get(id + 1).data); // null is written as the type's default

            store.Rename(id, "renamed");
            var reopened = new RecordStore(dir);
            reopened.Connect();
            // The first instance created the tables and the second, on the same folder, found them
            // and only checked them.
            Assert.Equal((1, 0, 0, 1), (store.Created, store.Checked, reopened.Created, reopened.Checked));
            Assert.Equal("renamed", reopened.AliasOf(id));
            // No row has id 999, and Update throws when it changes no row.
            Assert.Throws<System.Exception>(() => reopened.Rename(999, "x")); // no row updated
        }

        /// <summary>The storage handler's mapping store, its tables made here: its Connect counts users across instances.</summary>
        class RecordingMappings : StorageHandlerStoreManager
        {
            /// <summary>
            /// Each instance uses a fresh folder and creates its tables in the constructor, so the
            /// tests share no rows.
            /// </summary>
            public RecordingMappings() : base(Path.Combine(AspTestEnvironment.DataDir, "mapping-" + Guid.NewGuid().ToString("N"))) => CreateInitialTables();
        }

        [Fact]
        public void RecordingWithUppercaseSystemAndLayoutIsMappedOnce()
        {
            var store = new RecordingMappings();
            Guid storage = Guid.NewGuid();
            long id = store.AddOrUpdateRecordingMapping(storage, 1, "Rec", "Main/Topic", "System-A", "Layout-A", RecordingStreamType.CyclicStream);
            // The same storage, number, names and type a second time: the existing id comes back
            // instead of a new row.
            Assert.Equal(id, store.AddOrUpdateRecordingMapping(storage, 1, "Rec", "Main/Topic", "System-A", "Layout-A", RecordingStreamType.CyclicStream));
            Assert.Equal(1, store.getAllRecordingCount());
        }

        /// <summary>Mapped again with a new storage number and no alias: the new number is kept, and so is the stored alias.</summary>
        [Fact]
        public void RecordingMappedAgainWithANewStorageNumberKeepsThatNumber()
        {
            var store = new RecordingMappings();
            Guid storage = Guid.NewGuid();
            long id = store.AddOrUpdateRecordingMapping(storage, 1, "Rec", "main/topic", "system-a", "layout-a", RecordingStreamType.CyclicStream);
            // The second call names the same recording with storage number 2 and still returns the
            // first id.
            Assert.Equal(id, store.AddOrUpdateRecordingMapping(storage, 2, "", "main/topic", "system-a", "layout-a", RecordingStreamType.CyclicStream));
            Assert.Equal(2, store.getRecordingID_Storage(id).ID);
            Assert.Equal("Rec", store.getRecording(id).Alias);
        }
    }
}
