/*
 * Keeps an Analytics.db SQLite file in the given folder with a files table, holding one row per
 * data file with its stream start, stop, cycle time and record name, and an indexes table of
 * timestamp/position rows linked to a file by fileIndex. Read members open the database only if
 * the file already exists and return empty results otherwise, while write members open it or
 * create it with both tables. Public reads and writes lock SyncRoot around database work, and the
 * connection, once opened, stays open until Dispose. Opening an existing file rebuilds a files
 * table whose fileIndex is not the primary key. Bulk inserts use multi-row INSERT commands reused
 * while the block length stays the same.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.DataBase;
using TwinCAT.IoT.Communication.File;

namespace TwinCAT.IoT.DataBase
{
    public class TcIoTSqLiteDB : ITcIoTDataBase, IDisposable
    {

        private const string FileName = "Analytics.db";

        /// <summary>
        /// Full path of the database file; whether it exists decides if read members open anything.
        /// </summary>
        private readonly string FilePath;
        private readonly string Folder;
        /// <summary>
        /// Lock object guarding connection and IsOpen across threads.
        /// </summary>
        private readonly object SyncRoot;

        /// <summary>
        /// Created by _Open and kept open for the object's lifetime; set back to null by Dispose.
        /// </summary>
        private SqliteConnection connection;

        /// <summary>
        /// Set only by _Open and cleared by Dispose; both open helpers test it so the connection is
        /// opened at most once before disposal.
        /// </summary>
        private bool IsOpen = false;

        /// <summary>
        /// Only computes paths; nothing touches the disk until a read or write opens the database.
        /// </summary>
        public TcIoTSqLiteDB(string folder)
        {

            Folder = folder;
            FilePath = Path.Combine(folder, FileName);
            SyncRoot = new object();
        }

        /// <summary>
        /// True when the database file does not exist yet or its files table has no rows; index
        /// rows are not counted.
        /// </summary>
        public bool IsEmpty
        {
            get 
            {
                lock (SyncRoot)
                {
                    if (!OpenIfExists())
                        return true;
                    return ReadFilesRowCount() == 0;
                } 
            }
        }

        private void CreateTables()
        {
            CreateFilesTable();
            CreateIndexTable();
        }

        /// <summary>
        /// Table and column names shared by the schema, the queries and the row parsers; each is
        /// interpolated into SQL text, so changing one changes every statement that uses it.
        /// </summary>
        private const string fileTable = "files";
        private const string fileTableTemp = "files_Temp";
        private const string fileIndex = "fileIndex";
        private const string fileName = "fileName";
        private const string streamStart = "streamStart";
        private const string streamStop = "streamStop";
        private const string cycleTime = "cycleTime";
        /// <summary>
        /// fileIndex is INTEGER PRIMARY KEY, so SQLite assigns it when an insert gives no value;
        /// _AppendFile inserts without an index and reads the assigned one back.
        /// </summary>
        private void CreateFilesTable()
        {
            connection.CreateTable(fileTable, new string[] { $"{fileIndex} INTEGER PRIMARY KEY NOT NULL", $"{fileName} TEXT", $"{streamStart} INT64", $"{streamStop} INT64", $"{cycleTime} INT64", $"recordName TEXT"});
        }

        private const string indexTable = "indexes";

        /// <summary>
        /// Index rows have no key of their own and refer to a file only through their fileIndex
        /// column.
        /// </summary>
        private void CreateIndexTable()
        {
            connection.CreateTable(indexTable, new string[] { "timestamp INT64", "position INT64", $"{fileIndex} INT" });
        }

        public IndexTable ReadEntries(long Start, long End)
        {
            lock (SyncRoot)
            {
                if (!OpenIfExists())
                    return new IndexTable();

                return _ReadEntries(_EntryWhere(Start, End));
            }
        }

        /// <summary>
        /// Returns every index row of one file, ordered by timestamp.
        /// </summary>
        public IndexTable ReadEntries(int FileIndex)
        {
            lock (SyncRoot)
            {
                if (!OpenIfExists())
                    return new IndexTable();
                return _ReadEntries(_EntryWhere(FileIndex));
            }
        }

        /// <summary>
        /// A negative bound leaves that side open, e.g. Start=-1, End=500 gives " where timestamp
        /// &lt;= 500", and both negative gives no filter; BETWEEN includes both ends.
        /// </summary>
        private string _EntryWhere(long Start, long End)
        {
            if (Start >= 0)
            {
                if (End >= 0)
                {
                    return $" where timestamp between {Start} and {End}";
                }
                else
                {
                    return $" where timestamp >= {Start}";
                }
            }
            else
            {
                if (End >= 0)
                {
                    return $" where timestamp <= {End}";
                }
                else
                {
                    return "";
                }
            }
        }

        private string _EntryWhere(int fileIndex)
        {
            return $" where fileIndex={fileIndex}";
        }

        /// <summary>
        /// The where text must start with a space and is appended as-is; ParseIndexEntry reads by
        /// position, so the select order timestamp, position, fileIndex must stay in step with it.
        /// </summary>
        private IndexTable _ReadEntries(string where)
        {
            string commandText = $"select timestamp, position, fileIndex from {indexTable}{where} order by timestamp asc";

            return new IndexTable(connection.Select(commandText, ParseIndexEntry));
        }

        /// <summary>
        /// Distinct file indices that have at least one index row, compared against the files table
        /// to find files without index entries.
        /// </summary>
        private List<int> _ReadIndexedFiles()
        {
            string commandText = $"select distinct fileIndex from {indexTable}";

            return connection.Select(commandText, ParseSingleFileIndex).ToList();
        }

        /// <summary>
        /// Feeds each file row, ordered by stream start, into a RecordListCreator, which builds the
        /// records using RecordGenerationMargin; a missing database gives an empty list.
        /// </summary>
        public List<Record> ReadRecords(bool includeFileNames, long RecordGenerationMargin)
        {
            if (!OpenIfExists())
                return new List<Record>();

            var recordCreator = RecordListCreator.CreateNew(includeFileNames, RecordGenerationMargin);
            foreach (var entry in ReadFiles())
            {
                recordCreator.Append(entry.StartTime, entry.EndTime, entry.CycleTime, entry.RecordName, entry.FileName);
            }
            return recordCreator.ToList();
        }

        public FileTable ReadFiles()
        {
            lock (SyncRoot)
            {
                if (!OpenIfExists())
                    return new FileTable();

                return _ReadFiles();
            }
        }

        /// <summary>
        /// Rows are ordered by streamStart; recordName is not selected, so ParseFileEntry builds
        /// entries without it.
        /// </summary>
        private FileTable _ReadFiles(string where = "")
        {
            string commandText = $"select {fileIndex}, {fileName}, {streamStart}, {streamStop}, {cycleTime} from {fileTable}{where} order by {streamStart}";

            return new FileTable(connection.Select(commandText, ParseFileEntry));
        }

        /// <summary>
        /// SortedSet sorts the names and drops repeated ones.
        /// </summary>
        public SortedSet<string> ReadFileNames()
        {
            lock (SyncRoot)
            {
                if (!OpenIfExists())
                    return new SortedSet<string>();

                return _ReadFileNames();
            }
        }

        private SortedSet<string> _ReadFileNames()
        {
            string commandText = $"select {fileName} from {fileTable}";

            return new SortedSet<string>(connection.Select(commandText, ParseFileName));
        }

        /// <summary>
        /// Selects files whose stream interval overlaps StartTime to EndTime inclusively: a file
        /// from 10 to 20 matches a query from 20 to 30 because 10 &lt;= 30 and 20 &gt;= 20.
        /// </summary>
        public FileTable ReadFiles(long StartTime, long EndTime)
        {
            lock (SyncRoot)
            {
                if (!OpenIfExists())
                    return new FileTable();
                string where = $" where {streamStart}<={EndTime} and {streamStop}>={StartTime}";
                return _ReadFiles(where);
            }
        }

        public FileTableEntry ReadFile(string FileName)
        {
            lock (SyncRoot)
            {
                if (!OpenIfExists())
                    return null;
                // Single quotes are doubled so the name forms a valid SQL string literal; a null
                // name yields an empty literal. The first match, or null, is returned.
                string where = " where " + $"{TcIoTSqLiteDB.fileName}" + $"='{FileName?.Replace("'", "''")}'";
                var table = _ReadFiles(where);

                return table.FirstOrDefault();
            }
        }

        /// <summary>
        /// Reads all file rows and the distinct indexed file indices and lets
        /// FileTable.RemoveElements reduce the first by the second.
        /// </summary>
        public FileTable MissingFilesInIndices()
        {
            lock (SyncRoot)
            {
                if (!OpenIfExists())
                    return new FileTable();
                var files = _ReadFiles();
                var indexFiles = _ReadIndexedFiles();

                return files.RemoveElements(indexFiles);
            }
        }
        /// <summary>
        /// True when any file row's fileIndex has no row in the indexes table; false also when no
        /// database exists.
        /// </summary>
        public bool HasMissingFilesInIndices()
        {
            lock (SyncRoot)
            {
                if (!OpenIfExists())
                    return false;
                var files = _ReadFiles();
                var indexFiles = _ReadIndexedFiles();

                return files.Any(x => !indexFiles.Contains(x.FileIndex));
            }
        }

        /// <summary>
        /// Reads by column name through the tolerant helpers, so null or non-integer values become
        /// 0 instead of throwing.
        /// </summary>
        private static FileTableEntry ParseFileEntry(SqliteDataReader reader)
        {
            int fileIndex = reader.ReadInt32(TcIoTSqLiteDB.fileIndex);
            string fileName = reader.ReadString(TcIoTSqLiteDB.fileName);
            long streamStart = reader.ReadInt64(TcIoTSqLiteDB.streamStart);
            long streamStop = reader.ReadInt64(TcIoTSqLiteDB.streamStop);
            long cycleTime = reader.ReadInt64(TcIoTSqLiteDB.cycleTime);
            return new FileTableEntry(fileIndex, fileName, streamStart, streamStop, cycleTime);
        }

        /// <summary>
        /// Reads by ordinal with typed getters matching the column order of _ReadEntries; unlike
        /// the helpers these apply no 0 default.
        /// </summary>
        private static IndexTableEntry ParseIndexEntry(SqliteDataReader reader)
        {
            long timestamp = reader.GetInt64(0);
            long position = reader.GetInt64(1);
            int FileIndex = reader.GetInt32(2);

            return new IndexTableEntry(timestamp, position, FileIndex);
        }

        private static int ParseFileIndex(SqliteDataReader reader)
        {
            return reader.ReadInt32(fileIndex);
        }

        private const string rowCount = "rowCount";
        /// <summary>
        /// Reads the alias that ReadFilesRowCount gives to COUNT(*); both must use the same name.
        /// </summary>
        private static int ParseRowCount(SqliteDataReader reader)
        {
            return reader.ReadInt32(rowCount);
        }

        private static string ParseFileName(SqliteDataReader reader)
        {
            return reader.ReadString(fileName);
        }

        /// <summary>
        /// Ordinal read for the single-column distinct query in _ReadIndexedFiles.
        /// </summary>
        private static int ParseSingleFileIndex(SqliteDataReader reader)
        {
            return reader.GetInt32(0);
        }

        /// <summary>
        /// Widens the int cycle time and forwards to the long overload.
        /// </summary>
        public int AppendFile(string FileName, long FileStartTime, long FileEndTime, int CycleTime)
        {
            return AppendFile(FileName, FileStartTime, FileEndTime, (long)CycleTime);
        }

        public int AppendFile(string FileName, long FileStartTime, long FileEndTime, long CycleTime)
        {
            lock (SyncRoot)
            {
                OpenOrCreate();
                return _AppendFile(FileName, FileStartTime, FileEndTime, CycleTime);
            }
        }

        /// <summary>
        /// Looks up the name first: an existing row keeps its start and cycle time and only
        /// streamStop is overwritten with FileEndTime, while a new name is inserted and its
        /// SQLite-assigned index read back by _GetFileIndex.
        /// </summary>
        private int _AppendFile(string FileName, long FileStartTime, long FileEndTime, long CycleTime)
        {
            int ret = 0;
            using (SqliteCommand command = new("SELECT fileIndex FROM files WHERE fileName = @p1", connection))
            {
                command.Parameters.AddWithValue("@p1", FileName);
                using SqliteDataReader reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    reader.Read();
                    ret = reader.GetInt32(0);
                    using var cmdNoReader = new SqliteCommand("UPDATE files SET streamStop = @p1 WHERE fileName = @p2", connection);
                    {
                        cmdNoReader.Parameters.AddWithValue("@p1", FileEndTime);
                        cmdNoReader.Parameters.AddWithValue("@p2", FileName);
                        cmdNoReader.ExecuteNonQuery();
                    }
                }
                else
                {
                    string record = string.Empty;
                    // The record name is the text between the first and second '#', e.g.
                    // "data#run1#part" gives "run1"; a name without '#' stores an empty string.
                    if (FileName.Contains('#'))
                        record = FileName.Split('#')[1];

                    using SqliteCommand insertCommand = new("INSERT INTO files (fileName, streamStart, streamStop, cycleTime, recordName) VALUES (@p1, @p2, @p3, @p4, @p5)", connection);
                    insertCommand.Parameters.AddWithValue("@p1", FileName);
                    insertCommand.Parameters.AddWithValue("@p2", FileStartTime);
                    insertCommand.Parameters.AddWithValue("@p3", FileEndTime);
                    insertCommand.Parameters.AddWithValue("@p4", CycleTime);
                    insertCommand.Parameters.AddWithValue("@p5", record);
                    insertCommand.ExecuteNonQuery();

                    ret = _GetFileIndex(FileName);
                }
            }

            return ret;
        }

        /// <summary>
        /// Adds or updates the file row, then writes its index entries all tagged with that file's
        /// index, replacing any FileIndex the entries carry.
        /// </summary>
        public void AppendFile(FileTableIndexEntry entry, int BlockSize = 100)
        {
            lock (SyncRoot)
            {
                OpenOrCreate();
                
                int fileIndex = _AppendFile(entry.FileName, entry.StartTime, entry.EndTime, entry.CycleTime);
                _AppendIndexEntries(entry.IndexTable, fileIndex, BlockSize);
            }
        }

        public void AppendFiles(FileTable fileTable, int BlockSize = 100)
        {
            lock (SyncRoot)
            {
                OpenOrCreate();
                _AppendFiles(fileTable, BlockSize);
            }
        }

        /// <summary>
        /// Each block becomes one multi-row INSERT of file rows, and the command is rebuilt only
        /// when the block length changes; the finally disposes the last command even on failure.
        /// </summary>
        private void _AppendFiles(FileTable fileTable, int BlockSize)
        {
            SqliteCommand? command = null;
            try
            {
                int lastLength = -1;

                foreach (var block in fileTable.GetBlocks(BlockSize))
                {
                    if (block.Length != lastLength)
                    {
                        command?.Dispose();
                        command = CreateFileAppendCommand(block.Length);
                        lastLength = block.Length;
                    }

                    _AppendIndexEntries(command, block);
                }
            }
            finally
            {
                command?.Dispose();
            }
        }

        /// <summary>
        /// Parameters are cleared first because the command is reused across blocks; their names
        /// carry the row number so they line up with CreateInsertFileString.
        /// </summary>
        private void _AppendIndexEntries(SqliteCommand command, FileTableEntry[] block)
        {
            command.Parameters.Clear();
            for (int i = 0; i < block.Length; i++)
            {
                string record = string.Empty;
                if (block[i].FileName.Contains('#'))
                    record = block[i].FileName.Split('#')[1];

                command.Parameters.AddWithValue($"@fName{i}", block[i].FileName);
                command.Parameters.AddWithValue($"@fStart{i}", block[i].StartTime);
                command.Parameters.AddWithValue($"@fStop{i}", block[i].EndTime);
                command.Parameters.AddWithValue($"@fCycle{i}", block[i].CycleTime);
                command.Parameters.AddWithValue($"@fRecord{i}", record);
            }

            command.ExecuteNonQuery();
        }

        private SqliteCommand CreateFileAppendCommand(int length)
        {
            return new SqliteCommand(CreateInsertFileString(length), connection);
        }

        /// <summary>
        /// Builds one INSERT with a VALUES tuple per row, e.g. length 3 gives tuples suffixed 0, 1
        /// and 2; a length of 0 or 1 still yields only tuple 0.
        /// </summary>
        private string CreateInsertFileString(int length = 1)
        {
            StringBuilder ret = new StringBuilder(
$"INSERT INTO files (fileName, streamStart, streamStop, cycleTime, recordName) VALUES (@fName0, @fStart0, @fStop0, @fCycle0, @fRecord0)");

            for (int i = 1; i < length; i++)
            {
                ret.Append($",(@fName{i}, @fStart{i}, @fStop{i}, @fCycle{i}, @fRecord{i})");
            }

            return ret.ToString();
        }

        /// <summary>
        /// A positive FileIndex is written into every entry; zero or negative keeps each entry's
        /// own FileIndex.
        /// </summary>
        public void AppendIndexEntries(IndexTable Entries, int FileIndex, int BlockSize = 100)
        {
            lock(SyncRoot)
            {
                OpenOrCreate();

                if (FileIndex > 0)
                {
                    _AppendIndexEntries(Entries, FileIndex, BlockSize);
                }
                else
                {
                    _AppendIndexEntries(Entries, BlockSize);
                }  
            }
        }    

        private string CreateInsertIndexString(int length = 1)
        {
            StringBuilder ret = new StringBuilder(
$"INSERT INTO indexes(timestamp, position, fileIndex) VALUES (@time0, @pos0, @fIdx0)");

            for (int i = 1; i < length; i++)
            {
                ret.Append($",(@time{i}, @pos{i}, @fIdx{i})");
            }

            return ret.ToString();
        }


        private SqliteCommand CreateIndexAppendCommand(int length)
        {
            return new SqliteCommand(CreateInsertIndexString(length), connection);
        }
        /// <summary>
        /// Block loop as in _AppendFiles, stamping the given FileIndex on every row.
        /// </summary>
        private void _AppendIndexEntries(IndexTable Entries, int FileIndex, int BlockSize)
        {
            SqliteCommand? command = null;
            try
            {
                int lastLength = -1;

                foreach (var block in Entries.GetBlocks(BlockSize))
                {
                    if (block.Length != lastLength)
                    {
                        command?.Dispose();
                        command = CreateIndexAppendCommand(block.Length);
                        lastLength = block.Length;
                    }

                    _AppendIndexEntries(command, block, FileIndex);
                }
            }
            finally
            {
                command?.Dispose();
            }
        }

        private void _AppendIndexEntries(SqliteCommand command, IndexTableEntry[] entries, int FileIndex)
        {
            command.Parameters.Clear();
            for (int i = 0; i < entries.Length; i++)
            {
                command.Parameters.AddWithValue($"@time{i}", entries[i].Timestamp);
                command.Parameters.AddWithValue($"@pos{i}", entries[i].Position);
                command.Parameters.AddWithValue($"@fIdx{i}", FileIndex);
            }

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Block loop that keeps the file index stored in each entry.
        /// </summary>
        private void _AppendIndexEntries(IndexTable Entries, int BlockSize)
        {
            SqliteCommand? command = null;
            try
            {
                int lastLength = -1;

                foreach (var block in Entries.GetBlocks(BlockSize))
                {
                    if (block.Length != lastLength)
                    {
                        command?.Dispose();
                        command = CreateIndexAppendCommand(block.Length);
                        lastLength = block.Length;
                    }

                    _AppendIndexEntries(command, block);
                }
            }
            finally
            {
                command?.Dispose();
            }
        }

        private void _AppendIndexEntries(SqliteCommand command, IndexTableEntry[] entries)
        {
            command.Parameters.Clear();
            for (int i = 0; i < entries.Length; i++)
            {
                command.Parameters.AddWithValue($"@time{i}", entries[i].Timestamp);
                command.Parameters.AddWithValue($"@pos{i}", entries[i].Position);
                command.Parameters.AddWithValue($"@fIdx{i}", entries[i].FileIndex);
            }

            command.ExecuteNonQuery();
        }

        public void DeleteFile(string FileName)
        {
            lock (SyncRoot)
            {
                OpenOrCreate();
                _DeleteFile(FileName);
            }
        }
        /// <summary>
        /// Resolves the name to an index first; an unknown name gives -1, which is passed on to
        /// both deletes.
        /// </summary>
        private void _DeleteFile(string FileName)
        {
            var fileIndex = _GetFileIndex(FileName);
            _DeleteFile(fileIndex);
        }

        /// <summary>
        /// Returns the first positive fileIndex stored under that name, or -1 when there is none; a
        /// null name is searched as an empty string.
        /// </summary>
        private int _GetFileIndex(string FileName)
        {
            using (SqliteCommand command = new($"select fileIndex from {fileTable} where fileName=@p1", connection))
            {
                command.Parameters.AddWithValue("@p1", FileName ?? string.Empty);
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    int fileIndex = reader.ReadInt32(TcIoTSqLiteDB.fileIndex);
                    if (fileIndex > 0)
                        return fileIndex;
                }
            }

            return -1;
        }

        /// <summary>
        /// Removes the file row and then the index rows tied to the same index.
        /// </summary>
        private void _DeleteFile(int FileIndex)
        {
            _DeleteFromFileTable(FileIndex);
            _DeleteFromIndexTable(FileIndex);
        }

        private void _DeleteFromFileTable(int FileIndex)
        {
            using SqliteCommand fileTableCommand = new($"DELETE FROM {fileTable} where {TcIoTSqLiteDB.fileIndex} = '{FileIndex}'", connection);
            fileTableCommand.ExecuteNonQuery();
        }

        private void _DeleteFromIndexTable(int FileIndex)
        {
            using SqliteCommand indexTableCommand = new($"DELETE FROM {indexTable} where {TcIoTSqLiteDB.fileIndex} = '{FileIndex}'", connection);
            indexTableCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// With DropMissing, stored files missing from the caller's set are deleted along with
        /// their index rows; the result lists the caller's names not stored yet, e.g. caller {a, b}
        /// against stored {b, c} deletes c and returns [a]. Without a database every caller name is
        /// returned.
        /// </summary>
        public List<string> ValidateFiles(SortedSet<string> FileNames, bool DropMissing = true)
        {
            lock (SyncRoot)
            {
                if (!OpenIfExists())
                    return FileNames.ToList();
                var ownFileNames = _ReadFileNames();
                return _ValidateFiles(FileNames, ownFileNames, DropMissing);
            }
        }

        private List<string> _ValidateFiles(SortedSet<string> fileNames, SortedSet<string> ownFileNames, bool dropMissing)
        {
            if (dropMissing)
            {
                foreach (var file in ownFileNames.Except(fileNames))
                {
                    _DeleteFile(file);
                }
            }

            var newFiles = fileNames.Except(ownFileNames);
            return newFiles.ToList();
        }

        /// <summary>
        /// Opens only when not already open and the file exists; it never creates the file.
        /// </summary>
        private bool OpenIfExists()
        {
            if (!IsOpen && File.Exists(FilePath))
            {
                _OpenExisting();
            }

            return IsOpen;
        }

        /// <summary>
        /// Opening an existing file also migrates a files table whose fileIndex is not the primary
        /// key.
        /// </summary>
        private void _OpenExisting()
        {
            if (disposed)
                throw new ObjectDisposedException("DataBase");
            _Open();

            if (!_CheckFileIndexIsPK())
            {
                _UpdateFilesTable();
            }
        }

        private void _Open()
        {
            connection = new SqliteConnection("Data Source=" + FilePath + ";");
            connection.Open();
            IsOpen = true;
        }

        /// <summary>
        /// ReadInt32 narrows the COUNT(*) value to int, and FirstOrDefault gives 0 when no row
        /// comes back.
        /// </summary>
        private int ReadFilesRowCount()
        {
            string commandText = $"SELECT COUNT(*) as {rowCount} FROM files";

            return connection.Select(commandText, ParseRowCount).FirstOrDefault();
        }

        /// <summary>
        /// Write path: opens the existing file or creates the folder, file and both tables; does
        /// nothing when already open.
        /// </summary>
        private void OpenOrCreate()
        {
            if (!IsOpen)
            {
                if (File.Exists(FilePath))
                {
                    _OpenExisting();
                }
                else
                {
                    Create();
                }
            }
        }

        /// <summary>
        /// Opening the connection creates the database file, so only the folder has to exist
        /// beforehand.
        /// </summary>
        private void Create()
        {
            if (disposed)
                throw new ObjectDisposedException("DataBase");
            if (!Directory.Exists(Folder))
            {
                Directory.CreateDirectory(Folder);
            }
            _Open();
            CreateTables();
        }

        private bool _CheckFileIndexIsPK()
        {
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA table_info(files)";
            using var reader = command.ExecuteReader();

            while (reader.Read()) // Enumerate through the query results
            {
                if (reader.HasRows)
                {
                    if ((string)reader["name"] == fileIndex)
                    {
                        return (long)reader["pk"] == 1;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Rebuilds files with fileIndex as INTEGER PRIMARY KEY: create files_Temp, copy every row
        /// with its index values, drop the old table, then rename the copy, which needs the old
        /// name to be free.
        /// </summary>
        private void _UpdateFilesTable()
        {
            connection.CreateTable(fileTableTemp, new string[] { $"{fileIndex} INTEGER PRIMARY KEY NOT NULL", $"{fileName} TEXT", $"{streamStart} INT64", $"{streamStop} INT64", $"{cycleTime} INT64", $"recordName TEXT" });
            connection.ExecuteNonQuery($"INSERT INTO files_Temp({fileIndex},{fileName},{streamStart},{streamStop},{cycleTime},recordName) SELECT {fileIndex},{fileName},{streamStart},{streamStop},{cycleTime},recordName FROM files");
            connection.ExecuteNonQuery($"DROP TABLE files");
            connection.ExecuteNonQuery($"ALTER TABLE files_Temp RENAME TO files");
        }

        protected bool disposed = false;

        /// <summary>
        /// Managed cleanup runs only when called from Dispose(); the finalizer path just marks the
        /// object disposed. ClearAllPools releases pooled connections so the database file is no
        /// longer held open.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            // voer de opschoning uit
            if (disposing)
            {
                lock (SyncRoot)
                {
                    connection?.Close();
                    SqliteConnection.ClearAllPools();
                    connection?.Dispose();
                    connection = null;
                    IsOpen = false;
                }
            }
            // From here on, opening or creating throws ObjectDisposedException, while reads
            // against a missing file still return empty results.
            disposed = true;
        }


        // use C# destructor syntax for finalization code.
        ~TcIoTSqLiteDB()
        {
            // call Dispose with false indicating that we're in a destructor call.
            Dispose(false);
        }
        // implement IDisposable.
        public void Dispose()
        {
            // call dispose with true indicating that this is a proper dispose call.
            Dispose(true);
            // tell garbage collector to skip destructor finalization code.
            GC.SuppressFinalize(this);
        }
    }
}
