/*
 * Defines an index store for recorded files: a file table with start, end and cycle times,
 * per-file index tables, and queries by file name or time range. It also checks which listed files
 * are present and which files lack index entries.
 */
using System;
using System.Collections.Generic;

namespace TwinCAT.IoT.Communication.DataBase
{
    public interface ITcIoTDataBase : IDisposable
    {
        /// <NoDocumentation />
        bool IsEmpty { get; }

        int AppendFile(string FileName, long FileStartTime, long FileEndTime, long CycleTime);
        /// <summary>
        /// The append methods that take a BlockSize default it to 100.
        /// </summary>
        void AppendIndexEntries(IndexTable IndexTable, int FileIndex, int BlockSize = 100);

        void AppendFile(FileTableIndexEntry entry, int BlockSize = 100);
        void AppendFiles(FileTable fileTable, int BlockSize = 100);

        void DeleteFile(string FileName);

        IndexTable ReadEntries(int FileIndex);
        IndexTable ReadEntries(long Start, long End);

        FileTableEntry ReadFile(string FileName);
        SortedSet<string> ReadFileNames();

        List<Record> ReadRecords(bool includeFileNames, long RecordGenerationMargin);

        List<string> ValidateFiles(SortedSet<string> FileNames, bool DropMissing = true);

        FileTable ReadFiles();
        FileTable ReadFiles(long StartTime, long EndTime);

        FileTable MissingFilesInIndices();

        bool HasMissingFilesInIndices();
    }
}
