/*
 * Provides append-only, in-memory tables that hold recorded files and timestamp-to-position index
 * points. The generic base keeps a list plus a search cursor. SelectEntries returns the next
 * contiguous run of matching entries from the cursor, wrapping once to the start. FindLast is a
 * binary search that assumes the predicate holds for a leading prefix of the list. IndexTable uses
 * these to pick one file's index points and the last point at or before a timestamp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace TwinCAT.IoT.Communication.DataBase
{
    [DebuggerDisplay("Count = {Count}")]
    public class DataBaseTable<T> : IEnumerable<T>
    {
        private List<T> _Entries = null;

        public DataBaseTable()
        {
            _Entries = new List<T>();
        }

        public int Count => this._Entries.Count;

        public T this[int idx] => this._Entries[idx];

        /// <summary>
        /// Cursor shared by successive SelectEntries calls; it points just past the last run
        /// returned, so lookups of adjacent runs avoid rescanning from zero.
        /// </summary>
        private int _SelectIndex = 0;

        /// <summary>
        /// Scans from the cursor up to SearchEndIdx for the first match, then extends the run while
        /// the predicate holds, possibly past SearchEndIdx to the end of the list. Only this first
        /// contiguous run is returned and the cursor moves past it; null means no match in the
        /// range.
        /// </summary>
        private T[] _SelectEntries(Predicate<T> predicate, int SearchEndIdx)
        {
            if (SearchEndIdx > Count)
                SearchEndIdx = Count;
            for (int i = _SelectIndex; i < SearchEndIdx; i++)
            {
                if (predicate(this[i]))
                {
                    int j = i + 1;
                    for (; j < Count; j++)
                    {
                        if (!predicate(this[j]))
                            break;
                    }
                    int length = j - i;
                    var Selection = new T[length];
                    this.CopyTo(i, Selection, 0, length);
                    _SelectIndex = j;
                    return Selection;
                }
            }
            return null;
        }

        private void ResetSelectIndex()
        {
            _SelectIndex = 0;
        }

        /// <summary>
        /// Example with FileIndex values [0,0,1,1,2] and the cursor at 0: selecting 1 returns
        /// entries 2 and 3 and leaves the cursor at 4. Selecting 0 next finds nothing from 4, so
        /// after a reset the range 0..4 is searched, returning entries 0 and 1 and leaving the
        /// cursor at 2.
        /// </summary>
        protected T[] SelectEntries(Predicate<T> predicate)
        {
            if (Count == 0)
                return new T[0];

            var Selection = _SelectEntries(predicate, Count);
            if (Selection == null)
            {
                var Search_Count = _SelectIndex;
                ResetSelectIndex();
                Selection = _SelectEntries(predicate, Search_Count);
            }
            return Selection ?? new T[0];
        }

        protected void CopyTo(int index, T[] array, int arrayIndex, int count) => _Entries.CopyTo(index, array, arrayIndex, count);

        /// <summary>
        /// Returns false without searching when the table is empty or the first entry already
        /// fails; entries must be ordered so the predicate is true for a prefix and false
        /// afterwards.
        /// </summary>
        protected bool FindLast(Predicate<T> predicate, out T entry)
        {
            entry = default(T);
            if (Count == 0)
                return false;

            T first = this[0];
            if (!predicate(first))
                return false;

            entry = FindLast(predicate, 0, Count);
            return true;
        }

        /// <summary>
        /// Halves the range [StartIdx, StartIdx+Count): a true middle keeps the upper half
        /// including middle, a false middle keeps the lower half, and ranges of one or two entries
        /// are scanned backwards. Example with matches at 0..2 of 5 entries: middle 2 matches,
        /// giving [2,5); middle 3 fails, giving [2,3); entry 2 is returned.
        /// </summary>
        private T FindLast(Predicate<T> predicate, int StartIdx, int Count)
        {
            if (Count <= 2)
            {
                for (int i = StartIdx + Count - 1; i >= StartIdx; i--)
                    if (predicate(this[i]))
                        return this[i];
            }

            int middle = StartIdx + Count / 2;

            if (predicate(this[middle]))
                return FindLast(predicate, middle, Count - Count / 2);
            else
                return FindLast(predicate, StartIdx, middle - StartIdx);
        }

        #region Interface

        public IEnumerator<T> GetEnumerator() => _Entries.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public void Add(T entry) => _Entries.Add(entry);

        public void AddRange(IEnumerable<T> entries) => _Entries.AddRange(entries);

        /// <summary>
        /// Yields copies of consecutive chunks of at most MaxBlockLength entries, e.g. 10 entries
        /// with length 4 give blocks of 4, 4 and 2. The loop only advances when MaxBlockLength is
        /// positive, and each block is a new array that callers may keep.
        /// </summary>
        public IEnumerable<T[]> GetBlocks(int MaxBlockLength)
        {
            int StartIdx = 0;

            while(StartIdx < Count)
            {
                if(StartIdx + MaxBlockLength >= Count)
                {
                    T[] buffer = new T[Count - StartIdx];
                    _Entries.CopyTo(StartIdx, buffer, 0, buffer.Length);
                    yield return buffer;

                    break;
                }
                else
                {
                    T[] buffer = new T[MaxBlockLength];
                    _Entries.CopyTo(StartIdx, buffer, 0, MaxBlockLength);
                    yield return buffer;
                    StartIdx += MaxBlockLength;
                }
            }
        }

        #endregion Interface
    }

    public class FileTableEntry
    {
        public FileTableEntry(
            int fileIndex,
            string fileName,
            long startTime,
            long endTime,
            long cycleTime)
        {
            FileIndex = fileIndex;
            FileName = fileName;
            StartTime = startTime;
            EndTime = endTime;
            CycleTime = cycleTime;
        }

        public int FileIndex { get; }

        public string FileName { get; }

        public long StartTime { get; }

        public long EndTime { get; }

        public long CycleTime { get; }

        /// <summary>
        /// The record name is derived from the file name through the binary-stream file type's
        /// static helper.
        /// </summary>
        public string RecordName => TwinCAT.IoT.Communication.File.TcIoTFile_Data<Communication.Stream.TcIoTBinaryStream>.RecordNameFromFileName(FileName);

        public override string ToString()
        {
            return this.FileName;
        }
    }

    public class FileTableIndexEntry : FileTableEntry
    {
        public FileTableIndexEntry(
            int fileIndex,
            string fileName,
            long startTime,
            long endTime,
            long cycleTime,
            IndexTable indexTable)
            : base(fileIndex, fileName, startTime, endTime, cycleTime)
        {
            IndexTable = indexTable;
        }

        public IndexTable IndexTable { get; }
    }

    public class FileTable : DataBaseTable<FileTableEntry>
    {
        public FileTable()
        {
        }

        public FileTable(IEnumerable<FileTableEntry> entries)
           : this()
        {
            this.AddRange(entries);
        }

        /// <summary>
        /// Entries added this way carry FileIndex -1.
        /// </summary>
        public void Add(string fileName, long startTime, long endTime, long cycleTime) => Add(new FileTableEntry(-1, fileName, startTime, endTime, cycleTime));

        /// <summary>
        /// Builds a new table of every entry whose FileIndex is not listed; the current table is
        /// left unchanged.
        /// </summary>
        public FileTable RemoveElements(List<int> IndicesToRemove)
        {
            FileTable fileTable = new FileTable();
            fileTable.AddRange(this.Where(x => !IndicesToRemove.Contains(x.FileIndex)));
            return fileTable;
        }
    }

    public class IndexTableEntry
    {
        /// <summary>
        /// Entries created without a file index get -1.
        /// </summary>
        public IndexTableEntry(
            long Timestamp,
            long Position)
            : this(Timestamp, Position, -1)
        {
        }

        public IndexTableEntry(
            long Timestamp,
            long Position,
            int FileIndex)
        {
            this.Timestamp = Timestamp;
            this.Position = Position;
            this.FileIndex = FileIndex;
        }

        public long Timestamp { get; }

        public long Position { get; }

        public int FileIndex { get; }

        public override string ToString()
        {
            // Timestamp is formatted as a Windows file time (100 ns ticks since 1601 UTC), shown
            // in local time.
            return $"FIdx: {FileIndex}, Time:{DateTime.FromFileTime(Timestamp)}, Pos: {Position}";
        }
    }

    public class IndexTable : DataBaseTable<IndexTableEntry>
    {
        public IndexTable(IEnumerable<IndexTableEntry> Entries)
        {
            AddRange(Entries);
        }

        public IndexTable()
        {
        }

        /// <summary>
        /// Returns one file's run of entries as a new table; this relies on each file's entries
        /// being stored next to each other and moves the shared cursor.
        /// </summary>
        public IndexTable SelectEntries(int FileIndex)
        {
            var entries = SelectEntries(x => x.FileIndex == FileIndex);
            return new IndexTable(entries);
        }

        /// <summary>
        /// Expects ascending timestamps; returns false when the table is empty or its first
        /// timestamp is later than the one asked for.
        /// </summary>
        public bool FindLastSmallerOrEqual(long Timestamp, out IndexTableEntry entry) => FindLast(x => x.Timestamp <= Timestamp, out entry);  
    }
}
