/*
 * Abstract TcIoTFileBase variant that keeps file times and index entries in a database supplied by
 * a subclass for each folder update. Building the record info first adds database entries for data
 * files it lacks, with start, end and cycle times read from the files in parallel, then reads the
 * records from the database. The sample getters ask the database for the files in a time range and
 * their index entries, then open each file in turn and stream binary or CSV samples. Depending on
 * the index entries and the downsampling factor, a getter either seeks to an indexed position or
 * reads indexed, downsampled samples. UpdateFiles processes the files the database lists as
 * missing from the indices, either one by one or in parallel, and reports progress percentages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.IoT.Communication.DataBase;
using TwinCAT.IoT.Communication.Diagnositics;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication.File
{
    public abstract class TcIoTDataBaseFileEx : TcIoTFileBase
    {
        /// <summary>
        /// Called by _Update for each folder; the returned instance is disposed when it is
        /// replaced, on Reset and on Dispose.
        /// </summary>
        protected abstract ITcIoTDataBase CreateDataBase(string FolderPath);

        public TcIoTDataBaseFileEx(string path, bool createRecordInfo = true, bool withRecordFileList = false, long recordGenerationMargin_ns = -1L,
            TcIoTFile_DataFileType dataFileType = TcIoTFile_DataFileType.Tay) : base(path, readData: false, createRecordInfo: createRecordInfo, onlyOnDisk: false,
                withRecordFileList: withRecordFileList, recordGenerationMargin_ns: recordGenerationMargin_ns, dataFileType: dataFileType)
        {
        }
        #region Database access
        private ITcIoTDataBase _DataBase;
        /// <summary>
        /// Setting a different instance disposes the previous one first; setting the same instance
        /// does nothing, and setting null only releases the current one.
        /// </summary>
        private ITcIoTDataBase DataBase 
        {
            get => _DataBase;
            set 
            {
                if (_DataBase != value)
                {
                    if (_DataBase != null)
                    {
                        OnBeforeDataBaseChanged();
                    }
                    _DataBase = value;
                    OnDataBaseChanged();
                }
            }
        }

        private void OnBeforeDataBaseChanged()
        {
            _DataBase.Dispose();
        }

        private void OnDataBaseChanged()
        {
            var db = DataBase;
        }
        #endregion Database access

        #region StorageManagement

        public override void Reset()
        {
            base.Reset();
            DataBase = null;
        }

        protected override void _Update(string FolderPath, bool readData, bool createRecordInfo)
        {
            // The database is replaced first, so the base update runs with the one for the new
            // folder already in place.
            DataBase = CreateDataBase(FolderPath);
            base._Update( FolderPath, readData, createRecordInfo);
        }

        protected override List<Record> _CreateRecordInfo(bool withFileList, CancellationToken cancel)
        {
            // Names from SortedAlyDataFiles that ValidateFiles returns are added to the database
            // before the records are read, so ReadRecords includes them.
            var missing = DataBase.ValidateFiles(SortedAlyDataFiles).ToList();
            if (missing.Count > 0)
            {
                AddFileTableEntries(missing, cancel);
            }
            return DataBase.ReadRecords(withFileList, RecordGenerationMargin);
        }
        #endregion StorageManagement

        #region Getter

        protected override IEnumerable<TcIoTBinaryStreamSample> _GetBinaryStreamSamples(TcIoTFile_Data data, FileTableEntry tableEntry, IndexTable indicees,
                        long StartTime, long EndTime, uint DownSamplingFactor = 1)
        {
            // With no index entries the base implementation is used.
            if (indicees.Count > 0)
            {
                if (DownSamplingFactor == 1)
                {
                    // Without downsampling the read starts at the last index entry at or before
                    // StartTime; if there is none, the read is done without an index entry.
                    if (indicees.FindLastSmallerOrEqual(StartTime, out IndexTableEntry index))
                    {
                        return data.Data.GetBinaryStreamSamples(StartTime, EndTime, index);
                    }
                    else
                    {
                        return data.Data.GetBinaryStreamSamples(StartTime, EndTime);
                    }
                }
                // The sample step is the factor times the file's cycle time, e.g. factor 10 with
                // cycle time 1000 gives a step of 10000 in the cycle time's unit.
                return data.Data.GetIndexedSamples(StartTime, EndTime, indicees, DownSamplingFactor * tableEntry.CycleTime);
            }
            return base._GetBinaryStreamSamples(data, tableEntry, indicees, StartTime, EndTime, DownSamplingFactor);
        }

        public override IEnumerable<TcIoTBinaryStreamSample> GetBinaryStreamSamples(long StartTime, long EndTime, uint downSamplingFactor = 1, QueueDiagnositics queueDiagnositics = null)
        {
            var files = DataBase.ReadFiles(StartTime, EndTime);
            if (files.Count == 0)
            {
                yield break;
            }
            // The list is used as time-ordered: the first file's start and the last file's end
            // bound a single index query, whose result SelectEntries then splits per FileIndex.
            long entryStart = files.First().StartTime;
            long entryEnd = files.Last().EndTime;
            var indicees = DataBase.ReadEntries(entryStart, entryEnd);
            long localStart = StartTime;
            foreach (var file in files)
            {
                // Files that do not open as TcIoTFile_Data are skipped and not counted in the
                // diagnostics.
                if (GetDataFileByName(file.FileName) is TcIoTFile_Data tay)
                {
                    // Each file is disposed once its samples have been enumerated, or when the
                    // caller stops enumerating early.
                    using var dataFile = tay;
                    var fileIndicees = indicees.SelectEntries(file.FileIndex);
                    // Each file is read from localStart up to the earlier of EndTime and its own
                    // end; e.g. for a request of 50..250 with files 0..100 and 100..200, the reads
                    // are 50..100 and 100..200.
                    foreach (var val in _GetBinaryStreamSamples(dataFile, file, fileIndicees, localStart, Math.Min(EndTime, file.EndTime), downSamplingFactor))
                    {
                        yield return val;
                    }
                    // Later files start where this one ended; the diagnostics are updated only
                    // after all of its samples have been yielded.
                    localStart = file.EndTime;
                    if (queueDiagnositics != null)
                    {
                        queueDiagnositics.FileCount++;
                        // Adds the stream length in MiB; the data is cast to TcIoTStream to read
                        // its length.
                        queueDiagnositics.DataSize += ((TcIoTStream)dataFile.Data).DataLength / (1024D * 1024D);
                    }
                }
            }
        }

        public override IEnumerable<TcIoTBinaryStreamSample> GetBinaryStreamSamples(TcIoTFile_Data data, uint DownSamplingFactor = 1)
        {
            var name = Path.GetFileNameWithoutExtension(data.FileName);
            // The database record is found by the file name without its extension.
            var file = DataBase.ReadFile(name);
            // Index entries are loaded only for downsampling; with factor 1 the empty table sends
            // the call to the base implementation.
            var indices = DownSamplingFactor > 1 ? DataBase.ReadEntries(file.FileIndex) : new IndexTable();
            return _GetBinaryStreamSamples(data, file, indices, file.StartTime, file.EndTime, DownSamplingFactor);
        }


        /// <summary>
        /// CSV counterpart of the range getter, with the same per-file time bounds, using only
        /// files that open as TcIoTFile_Csv_Data.
        /// </summary>
        public IEnumerable<TcIoTCsvStreamSample> GetCsvStreamSamples(long StartTime, long EndTime,
                    uint downSamplingFactor = 1, QueueDiagnositics queueDiagnositics = null)
        {
            var files = DataBase.ReadFiles(StartTime, EndTime);
            if (files.Count == 0)
            {
                yield break;
            }
            long entryStart = files.First().StartTime;
            long entryEnd = files.Last().EndTime;
            var indicees = DataBase.ReadEntries(entryStart, entryEnd);
            long localStart = StartTime;
            foreach (var file in files)
            {
                if (GetDataFileByName(file.FileName) is TcIoTFile_Csv_Data tay)
                {
                    using var dataFile = tay;
                    var fileIndicees = indicees.SelectEntries(file.FileIndex);
                    foreach (var val in _GetCsvStreamSamples(dataFile, file, fileIndicees, localStart, Math.Min(EndTime, file.EndTime), downSamplingFactor))
                    {
                        yield return val;
                    }
                    localStart = file.EndTime;
                    if (queueDiagnositics != null)
                    {
                        queueDiagnositics.FileCount++;
                        queueDiagnositics.DataSize += dataFile.Data.DataLength / (1024D * 1024D);
                    }
                }
            }
        }

        public IEnumerable<TcIoTCsvStreamSample> GetCsvStreamSamples(TcIoTFile_Csv_Data data, uint DownSamplingFactor = 1)
        {
            var name = Path.GetFileNameWithoutExtension(data.FileName);
            var file = DataBase.ReadFile(name);
            var indices = DownSamplingFactor > 1 ? DataBase.ReadEntries(file.FileIndex) : new IndexTable();
            return _GetCsvStreamSamples(data, file, indices, file.StartTime, file.EndTime, DownSamplingFactor);
        }

        protected IEnumerable<TcIoTCsvStreamSample> _GetCsvStreamSamples(TcIoTFile_Csv_Data data, FileTableEntry tableEntry, IndexTable indicees,
                        long StartTime, long EndTime, uint DownSamplingFactor = 1)
        {
            if (indicees.Count > 0)
            {
                if (DownSamplingFactor == 1)
                {
                    if (indicees.FindLastSmallerOrEqual(StartTime, out IndexTableEntry index))
                    {
                        return data.Data.GetCsvStreamSamples(StartTime, EndTime, index);
                    }
                    else
                    {
                        return data.Data.GetCsvStreamSamples(StartTime, EndTime);
                    }
                }
                return data.Data.GetIndexedSamples(StartTime, EndTime, indicees, DownSamplingFactor * tableEntry.CycleTime);
            }
            // Without index entries the CSV path reads the range directly instead of calling a
            // base implementation.
            return data.Data.GetCsvStreamSamples(StartTime, EndTime);
        }


        #endregion

        #region DataBaseUpdate
        private void AddFileTableEntries(List<string> FileNames, CancellationToken cancel)
        {
            // Files are opened lazily, each one when Parallel.ForEach takes it.
            IEnumerable<ITcIoTFile_Data> missingFiles = FileNames.Select(x => GetDataFileByName(x));
            AddFileTableEntries(missingFiles, cancel);
        }

        private void AddFileTableEntries(IEnumerable<ITcIoTFile_Data> MissingFiles, CancellationToken token)
        {
            var helper = new AppendFileHelper(token);
            // Workers add entries into the helper's table, and the whole table is then appended to
            // the database in one call.
            Parallel.ForEach(MissingFiles, helper.AddFileTableEntry);
            DataBase.AppendFiles(helper.FileTable);
        }

        /// <summary>
        /// Collects file table entries from the parallel workers and keeps the shared table behind
        /// a lock.
        /// </summary>
        private class AppendFileHelper
        {
            private readonly FileTable fileTable;
            private readonly CancellationToken token;

            internal FileTable FileTable => fileTable;

            private object SyncRoot = new object();

            public AppendFileHelper(CancellationToken Token)
            {
                fileTable = new FileTable();
                token = Token;
            }

            internal void AddFileTableEntry(ITcIoTFile_Data tay, ParallelLoopState state)
            {
                if (token.IsCancellationRequested)
                {
                    // Break only asks the loop not to start later items; this call still reads and
                    // disposes its own file.
                    state.Break();
                }
                // The file is disposed in every case, including when ReadTimes throws.
                try
                {
                    string name = Path.GetFileNameWithoutExtension(tay.Path);
                    tay.ReadTimes(out long startTime, out long endTime, out uint cycleTime);
                    // Files whose start time is not positive get no table entry.
                    if (startTime > 0)
                    {
                        lock (SyncRoot)
                        {
                            fileTable.Add(name, startTime, endTime, cycleTime);
                        }
                    }
                }
                finally
                {
                    (tay as IDisposable)?.Dispose();
                }
            }
        }

        public override void UpdateFiles(CancellationToken token, int uncompressedShift = 100, bool keepCompression = false, int newCompressionWith = 8,
            bool parallelize = true, UpdateProgressDel progressReport = null)
        {
            // Works only on entries the database lists as missing from the indices; if there are
            // none, nothing runs.
            var missingIndices = DataBase.MissingFilesInIndices();
            if (missingIndices.Count > 0)
            {
                if (parallelize)
                {
                    UpdateFilesParallel(uncompressedShift, newCompressionWith, missingIndices, token, progressReport);
                }
                else
                {
                    UpdateFilesSequential(uncompressedShift, newCompressionWith, missingIndices, token, progressReport);
                }
            }
        }

        private void UpdateFilesSequential(int uncompressedShift, int newCompressionWith, FileTable missingIndices, CancellationToken token, UpdateProgressDel progressReport)
        {
            int count = 0;
            int totalCount = missingIndices.Count;
            int percentage = 0;
            foreach (var entry in missingIndices)
            {
                if (token.IsCancellationRequested)
                { return; }
                _UpdateFile(entry, token, uncompressedShift, newCompressionWith);
                count++;
                // Integer percent, reported only when it rises, e.g. 3 entries give 33, 66 and
                // 100; totalCount is never zero because UpdateFiles calls this only with entries.
                int newPercentage = (100 * count) / totalCount;
                if (newPercentage > percentage)
                {
                    percentage = newPercentage;
                    if (progressReport != null)
                        progressReport(percentage);
                }
            }
        }


        private void UpdateFilesParallel(int uncompressedShift, int newCompressionWith, FileTable missingIndices, CancellationToken token, UpdateProgressDel progressReport)
        {
            object reportSyncRoot = new object();
            int finishCount = 0;
            int totalCount = missingIndices.Count;
            int percentage = 0;
            // Each entry is updated on a pool thread; the counter and the last reported percentage
            // are shared, so they change only under the lock, which keeps the reported values
            // increasing.
            Parallel.ForEach(missingIndices, (FileTableEntry entry, ParallelLoopState state) =>
            {
                if (token.IsCancellationRequested)
                { state.Break(); }
                _UpdateFile(entry, token, uncompressedShift, newCompressionWith);
                if (progressReport != null)
                {
                    lock (reportSyncRoot)
                    {
                        finishCount++;
                        int newPercentage = (100 * finishCount) / totalCount;
                        if (newPercentage > percentage)
                        {
                            percentage = newPercentage;
                            progressReport?.Invoke(percentage);
                        }
                    }
                }
            });
        }

        private void _UpdateFile(FileTableEntry entry, CancellationToken token, int uncompressedShift, int newCompressionWith)
        {
            // The data file and its temporary file share the entry's name and differ only in
            // extension.
            string dataPath = FileNameToFilePath(entry.FileName, "." + DataFileExtension);
            string tmpPath = FileNameToFilePath(entry.FileName, ".tmp");
            try
            {
                var entries = CreateOrReadIndexEntries(entry, uncompressedShift, newCompressionWith, dataPath, tmpPath, token);

                if (entries != null && entries.Count > 0)
                {
                    // Entries are stored under this file's FileIndex and only when there are some.
                    DataBase.AppendIndexEntries(entries, entry.FileIndex);
                }
            }
            catch (OperationCanceledException)
            {
                // On cancellation the temporary file is removed; other exceptions propagate to the
                // caller.
                System.IO.File.Delete(tmpPath);
            }
        }

#pragma warning disable IDE0060 // Nicht verwendete Parameter entfernen
        private IndexTable CreateOrReadIndexEntries(FileTableEntry entry, int uncompressedShift, int newCompressionWith, string dataPath, string tmpPath, CancellationToken token)
        {
            FileTableIndexEntry indexFileEntry = default;
            using (var file = GetDataFileByName(entry.FileName))
            {
                if (file.Data is TcIoTBinaryStream stream)
                {
                }
            }

            ReplaceTayWithTmp(tmpPath, dataPath);

            return indexFileEntry?.IndexTable;
        }
#pragma warning restore IDE0060 // Nicht verwendete Parameter entfernen

        /// <summary>
        /// Replaces the data file with the temporary file when one exists, deleting the old data
        /// file before the move.
        /// </summary>
        private void ReplaceTayWithTmp(string tmpPath, string dataPath)
        {
            try
            {
                if (System.IO.File.Exists(tmpPath))
                {
                    if (System.IO.File.Exists(dataPath))
                    {
                        System.IO.File.Delete(dataPath);
                    }
                    System.IO.File.Move(tmpPath, dataPath);
                }
            }
            finally
            {
                // The temporary file is removed whenever the data file exists afterwards, even if
                // the move failed; if the move succeeded it is already gone.
                if (System.IO.File.Exists(dataPath))
                {
                    System.IO.File.Delete(tmpPath);
                }
            }
        }

        /// <summary>
        /// True when the database has files without index entries, the same set UpdateFiles
        /// processes.
        /// </summary>
        public override bool UpdateSuggested() => DataBase.HasMissingFilesInIndices();

        #endregion
        #region IDisposable

        #region DataFile.Dispose(bool disposing)

        /// <summary>
        /// The database is released only on explicit disposal, and the base dispose runs in both
        /// cases.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DataBase = null;
                }
            }
            base.Dispose(disposing);
        }
        #endregion DataFile.Dispose(bool disposing)
        #endregion IDisposable
        #region destructor
        ~TcIoTDataBaseFileEx()
        {
            // Ändern Sie diesen Code nicht. Fügen Sie Bereinigungscode in der Methode "Dispose(bool disposing)" ein.
            Dispose(disposing: false);
        }
        #endregion destructor
    }
}
