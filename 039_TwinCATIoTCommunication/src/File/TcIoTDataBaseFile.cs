/*
 * Adds a database-backed index to file-based recordings. A subclass supplies the database through
 * CreateDataBase. Each _Update creates a new one, and the old one is disposed when it is replaced,
 * reset or disposed. Record info is built by first registering data files the database lacks,
 * reading their time ranges in parallel, and then reading records from the database. Range queries
 * get the matching file entries and index entries, open each data file in turn and stream binary
 * or CSV samples, using the index to seek or downsample. UpdateFiles finds files without index
 * entries, rewrites them compressed through a temporary file where needed, and stores the
 * resulting entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.IoT.Communication.DataBase;
using TwinCAT.IoT.Communication.Diagnositics;
using TwinCAT.IoT.Communication.Stream;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using TwinCAT.IoT.Communication.PayLoad;

namespace TwinCAT.IoT.Communication.File
{
    /// <summary>
    /// Query and update methods read DataBase, which only _Update sets, so they rely on _Update
    /// having run first.
    /// </summary>
    public abstract class TcIoTDataBaseFile : TcIoTFileBase
    {
        #region DataBase
        private DataBase.ITcIoTDataBase _DataBase;
        /// <summary>
        /// Called on every _Update with that folder; the instance it returns is owned here and
        /// disposed when replaced.
        /// </summary>
        protected abstract ITcIoTDataBase CreateDataBase(string FolderPath);

        #endregion

        #region Constructors
        public TcIoTDataBaseFile(string path, bool createRecordInfo = true, bool withRecordFileList = false, long recordGenerationMargin_ns = -1, TcIoTFile_DataFileType dataFileType = TcIoTFile_DataFileType.Tay)
            : base(path, false, createRecordInfo, false, withRecordFileList, recordGenerationMargin_ns, dataFileType)
        {

        }
        #endregion

        #region Properties

        /// <summary>
        /// The setter acts only on a real change and disposes the previous instance first.
        /// Assigning null releases the database, while assigning the same instance again does
        /// nothing and does not dispose it.
        /// </summary>
        private ITcIoTDataBase DataBase
        {
            get => _DataBase;
            set
            {
                if (_DataBase != value)
                {
                    if (_DataBase != null) { OnBeforeDataBaseChanged(); }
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
            _ = DataBase;
        }
        #endregion

        #region Reset, Update
        public override void Reset()
        {
            // The base reset runs first; the database is then dropped and disposed.
            base.Reset();
            DataBase = null;
        }
        protected override void _Update(string FolderPath, bool readData, bool createRecordInfo)
        {
            // Created before base._Update, so DataBase already refers to FolderPath's database
            // while the base update runs.
            DataBase = CreateDataBase(FolderPath);
            base._Update(FolderPath, readData, createRecordInfo);
        }
        protected override List<Record> _CreateRecordInfo(bool withFileList, CancellationToken cancel)
        {
            // File names the database reports as missing are read and appended first, so the
            // records read next include them.
            var missingFiles = DataBase.ValidateFiles(SortedAlyDataFiles, true);
            if (missingFiles.Count > 0)
            {
                AddFileTableEntries(missingFiles, cancel);
            }

            return DataBase.ReadRecords(withFileList, RecordGenerationMargin);
        }
        #endregion

        #region Binary Data
        /// <summary>
        /// With index entries and no downsampling, reading starts at the last entry at or before
        /// StartTime, or at the file start if none exists. With downsampling, indexed samples are
        /// taken at a step of DownSamplingFactor times CycleTime; for example, factor 4 and cycle
        /// 250 give a step of 1000. Without entries, the base implementation handles the request.
        /// </summary>
        protected override IEnumerable<TcIoTBinaryStreamSample> _GetBinaryStreamSamples(TcIoTFile_Data data, FileTableEntry tableEntry, IndexTable indicees, long StartTime, long EndTime, uint DownSamplingFactor = 1, QueryFlags flags = QueryFlags.None)
        {
            if (indicees.Count > 0)
            {
                if (DownSamplingFactor == 1)
                {
                    if (indicees.FindLastSmallerOrEqual(StartTime, out var entry))
                        return data.Data.GetBinaryStreamSamples(StartTime, EndTime, entry, flags);
                    return data.Data.GetBinaryStreamSamples(StartTime, EndTime, flags);
                }
                else
                    return data.Data.GetIndexedSamples(StartTime, EndTime, indicees, DownSamplingFactor * tableEntry.CycleTime);
            }
            return base._GetBinaryStreamSamples(data, tableEntry, indicees, StartTime, EndTime, DownSamplingFactor, flags);
        }

        public override IEnumerable<TcIoTBinaryStreamSample> GetBinaryStreamSamples(long StartTime, long EndTime, uint downSamplingFactor = 1, QueueDiagnositics queueDiagnositics = null, QueryFlags flags = QueryFlags.None)
        {
            var fileTable = DataBase.ReadFiles(StartTime, EndTime);

            if (fileTable.Count == 0)
                yield break;

            // One query fetches the index entries for the whole span of all files; SelectEntries
            // later picks out each file's share.
            var indexStart = fileTable.First().StartTime;
            var indexEnd = fileTable.Last().EndTime;

            var indicees = DataBase.ReadEntries(indexStart, indexEnd);
            // The first file is read from the requested StartTime and each later one from the
            // previous file's EndTime, with the end clipped to EndTime. For example, with
            // StartTime 50, EndTime 150 and files [0,100] and [100,200], the reads cover 50..100
            // and then 100..150.
            var fileIndex = StartTime;
            foreach (var file in fileTable)
            {
                // Files that do not open as TcIoTFile_Data are skipped and do not advance
                // fileIndex.
                if (GetDataFileByName(file.FileName) is TcIoTFile_Data dataFile)
                {
                    // Because this is an iterator, the file stays open while the caller pulls
                    // samples and is disposed when the caller finishes or stops enumerating.
                    using (dataFile)
                    {
                        var dataIndex = indicees.SelectEntries(file.FileIndex);
                        foreach (var sample in _GetBinaryStreamSamples(dataFile, file, dataIndex, fileIndex, Math.Min(EndTime, file.EndTime), downSamplingFactor, flags))
                        {
                            yield return sample;
                        }

                        fileIndex = file.EndTime;
                        if (queueDiagnositics != null)
                        {
                            queueDiagnositics.FileCount++;
                            // Converts bytes to MiB; for example, 2,097,152 bytes add 2.0.
                            queueDiagnositics.DataSize += dataFile.Data.DataLength / 1024d / 1024d;
                        }
                    }
                }
            }
        }
        public override IEnumerable<TcIoTBinaryStreamSample> GetBinaryStreamSamples(TcIoTFile_Data data, uint DownSamplingFactor = 1, QueryFlags flags = QueryFlags.None)
        {
            var key = System.IO.Path.GetFileNameWithoutExtension(data.FileName);
            var table = DataBase.ReadFile(key);
            // Index entries are loaded only for downsampling. A factor of 0 or 1 passes an empty
            // table, which makes _GetBinaryStreamSamples use the base implementation over the
            // file's whole time range.
            var indicees = DownSamplingFactor <= 1 ? new IndexTable() : DataBase.ReadEntries(table.FileIndex);
            return _GetBinaryStreamSamples(data, table, indicees, table.StartTime, table.EndTime, DownSamplingFactor, flags);
        }
        #endregion

        #region CSV Data
        /// <summary>
        /// Works like the binary range query, but only files that open as TcIoTFile_Csv_Data are
        /// read.
        /// </summary>
        public IEnumerable<TcIoTCsvStreamSample> GetCsvStreamSamples(long StartTime, long EndTime, uint downSamplingFactor = 1, QueueDiagnositics queueDiagnositics = null)
        {
            var fileTable = DataBase.ReadFiles(StartTime, EndTime);

            if (fileTable.Count == 0)
                yield break;

            var indexStart = fileTable.First().StartTime;
            var indexEnd = fileTable.Last().EndTime;

            var indicees = DataBase.ReadEntries(indexStart, indexEnd);
            var fileIndex = StartTime;
            foreach (var file in fileTable)
            {
                if (GetDataFileByName(file.FileName) is TcIoTFile_Csv_Data dataFile)
                {
                    using (dataFile)
                    {
                        var dataIndex = indicees.SelectEntries(file.FileIndex);
                        foreach (var sample in _GetCsvStreamSamples(dataFile, file, dataIndex, fileIndex, Math.Min(EndTime, file.EndTime), downSamplingFactor))
                        {
                            yield return sample;
                        }

                        fileIndex = file.EndTime;
                        if (queueDiagnositics != null)
                        {
                            queueDiagnositics.FileCount++;
                            queueDiagnositics.DataSize += dataFile.Data.DataLength / 1024d / 1024d;
                        }
                    }
                }
            }
        }
        public IEnumerable<TcIoTCsvStreamSample> GetCsvStreamSamples(TcIoTFile_Csv_Data data, uint DownSamplingFactor = 1)
        {
            var key = System.IO.Path.GetFileNameWithoutExtension(data.FileName);
            var table = DataBase.ReadFile(key);
            // With a factor of 0 or 1, the empty table makes _GetCsvStreamSamples read the file's
            // full range without an index.
            var indicees = DownSamplingFactor <= 1 ? new IndexTable() : DataBase.ReadEntries(table.FileIndex);
            return _GetCsvStreamSamples(data, table, indicees, table.StartTime, table.EndTime, DownSamplingFactor);
        }
        /// <summary>
        /// Mirrors the binary selection, except that without entries it reads straight from the CSV
        /// data instead of calling a base method.
        /// </summary>
        protected IEnumerable<TcIoTCsvStreamSample> _GetCsvStreamSamples(TcIoTFile_Csv_Data data, FileTableEntry tableEntry, IndexTable indicees, long StartTime, long EndTime, uint DownSamplingFactor = 1)
        {            
            if(indicees.Count > 0)
            {
                if (DownSamplingFactor == 1)
                {
                    // A CSV entry points just past its sample, so only an entry before StartTime may be taken.
                    if (indicees.FindLastSmallerOrEqual(StartTime - 1, out var entry))
                        return data.Data.GetCsvStreamSamples(StartTime, EndTime, entry);
                    return data.Data.GetCsvStreamSamples(StartTime, EndTime);
                }
                else
                    return data.Data.GetIndexedSamples(StartTime, EndTime, indicees, DownSamplingFactor * tableEntry.CycleTime);
            }
            return data.Data.GetCsvStreamSamples(StartTime, EndTime);
        }
        #endregion

        #region Update Files
        private void AddFileTableEntries(List<string> FileNames, CancellationToken cancel)
        {
            // Names are mapped to data files lazily, so each file is opened only when a parallel
            // worker takes it.
            AddFileTableEntries(FileNames.Select(x =>
            {
                return GetDataFileByName(x);
            }), cancel);
        }
        /// <summary>
        /// Time ranges are read in parallel, and the collected table is appended in a single call
        /// after every worker has finished.
        /// </summary>
        private void AddFileTableEntries(IEnumerable<ITcIoTFile_Data> MissingFiles, CancellationToken token)
        {
            var appender = new AppendFileHelper(token);
            Parallel.ForEach(MissingFiles, appender.AddFileTableEntry);

            DataBase.AppendFiles(appender.FileTable, 100);
        }
        /// <summary>
        /// Collects one entry per file from the parallel workers; SyncRoot serializes writes to the
        /// shared FileTable.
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

            internal void AddFileTableEntry(ITcIoTFile_Data data, ParallelLoopState state)
            {
                if (token.IsCancellationRequested)
                {
                    // Break stops later iterations from starting, but this call still goes on and
                    // reads its own file.
                    state.Break();
                }

                var name = System.IO.Path.GetFileNameWithoutExtension(data.Path);

                using (data as IDisposable)
                {
                    data.ReadTimes(out var timeMin, out var timeMax, out var cycleTime);

                    // Files whose read start time is not positive are left out of the table.
                    if (timeMin > 0)
                    {
                        lock (SyncRoot)
                        {
                            fileTable.Add(name, timeMin, timeMax, cycleTime);
                        }
                    }
                }
            }
        }

        public override void UpdateFiles(CancellationToken token, int uncompressedShift = 100, bool keepCompression = false, int newCompressionWith = 8, bool parallelize = true, UpdateProgressDel progressReport = null)
        {
            var missingIndicees = DataBase.MissingFilesInIndices();
            // Nothing happens unless the database reports files missing from the index.
            if (missingIndicees.Count > 0)
            {
                if (parallelize)
                    UpdateFilesParallel(uncompressedShift, newCompressionWith, missingIndicees, token, progressReport);
                else
                    UpdateFilesSequential(uncompressedShift, newCompressionWith, missingIndicees, token, progressReport);
            }

        }

        private void UpdateFilesSequential(int uncompressedShift, int newCompressionWith, FileTable missingIndices, CancellationToken token, UpdateProgressDel progressReport)
        {
            int finishCount = 0;
            int totalCount = missingIndices.Count;
            int percentage = 0;
            foreach (var entry in missingIndices)
            {
                if (token.IsCancellationRequested)
                    return;
                _UpdateFile(entry, token, uncompressedShift, newCompressionWith);
                ++finishCount;
                // Progress is reported only when the integer percentage rises; for 3 files that is
                // 33, 66 and 100. totalCount is never zero here, because UpdateFiles calls this
                // only for a non-empty table.
                var currentPercentage = (100 * finishCount) / totalCount;
                if(currentPercentage > percentage)
                {
                    percentage = currentPercentage;
                    progressReport?.Invoke(percentage);
                }
            }
        }
        private void UpdateFilesParallel(int uncompressedShift, int newCompressionWith, FileTable missingIndices, CancellationToken token, UpdateProgressDel progressReport)
        {
            object reportSyncRoot = new object();
            int finishCount = 0;
            int totalCount = missingIndices.Count;
            int percentage = 0;

            // The counter and last percentage are shared between workers and are changed only
            // under reportSyncRoot. They are counted only when a progressReport is given.
            Parallel.ForEach(missingIndices, (entry, state) => {

                if (token.IsCancellationRequested)
                {
                    // Break stops later iterations from starting, but this iteration still updates
                    // its file.
                    state.Break();
                }

                _UpdateFile(entry, token, uncompressedShift, newCompressionWith);

                if (progressReport != null)
                {
                    lock (reportSyncRoot)
                    {
                        ++finishCount;
                        var currentPercentage = (100 * finishCount) / totalCount;
                        if(currentPercentage > percentage)
                        {
                            percentage = currentPercentage;
                            progressReport?.Invoke(percentage);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// A cancelled rewrite deletes the temporary file and returns quietly. Any other exception
        /// propagates out of the loop.
        /// </summary>
        private void _UpdateFile(FileTableEntry entry, CancellationToken token, int uncompressedShift, int newCompressionWith)
        {
            var dataPath = FileNameToFilePath(entry.FileName, DataFileExtension);
            var tmpPath = FileNameToFilePath(entry.FileName, "tmp");
            try
            {
                var indicies = CreateOrReadIndexEntries(entry, uncompressedShift, newCompressionWith, dataPath, tmpPath, token);
                // A null result means the entry's file did not open as TcIoTFile_Data; an empty
                // result means there is nothing to store.
                if (indicies != null && indicies.Count > 0)
                {
                    DataBase.AppendIndexEntries(indicies, entry.FileIndex, 100);
                }
            }
            catch (OperationCanceledException)
            {
                System.IO.File.Delete(tmpPath);
            }          
        }

        private IndexTable CreateOrReadIndexEntries(FileTableEntry entry, int uncompressedShift, int newCompressionWith, string dataPath, string tmpPath, CancellationToken token)
        {
            FileTableIndexEntry tableEntries;
            if(GetDataFileByName(entry.FileName) is TcIoTFile_Data dataFile)
            {
                using(dataFile)
                {
                    // Unknown header versions are left untouched and yield no entries.
                    if (!dataFile.Data.Header.IsKnownVersion())
                    {
                        return new IndexTable();
                    }

                    // Files whose header has SupportSample already hold an index, so it is read
                    // from the file and no rewrite takes place.
                    if (dataFile.Data.Header.HasFlag(AnalyticsHeaderFlags.SupportSample))
                    {
                        return dataFile.Data.ReadIndexTable();
                    }
                    tableEntries = TcIoTFileDataWriter.WriteCompressed(tmpPath, dataFile.Data, newCompressionWith, uncompressedShift, token);
                }
            }
            else
            {
                return null;
            }

            // The replacement happens only after the using block has closed the data file, so the
            // file is no longer held open when it is deleted and overwritten.
            ReplaceDataWithTmp(tmpPath, dataPath);
            return tableEntries.IndexTable;
        }

        /// <summary>
        /// Replaces the data file with the temporary copy when one exists. The finally block
        /// deletes the temporary copy only if a data file exists afterwards, so if the move fails
        /// after the old data was deleted, the temporary copy is kept as the only copy.
        /// </summary>
        private void ReplaceDataWithTmp(string tmpPath, string dataPath)
        {
            try
            {
                if (System.IO.File.Exists(tmpPath))
                {
                    if (System.IO.File.Exists(dataPath))
                        System.IO.File.Delete(dataPath);
                    System.IO.File.Move(tmpPath, dataPath);
                }
            }
            finally
            {
                if (System.IO.File.Exists(dataPath))
                {
                    System.IO.File.Delete(tmpPath);
                }
            }
        }
        #endregion

        #region IDisposable Support
        protected override void Dispose(bool disposing)
        {
            // The database is released only on an explicit Dispose. The finalizer path leaves it
            // alone, but the base class is still called in both cases.
            if (!disposedValue)
            {
                if (disposing)
                {
                    DataBase = null;
                }
            }

            base.Dispose(disposing);
        }
        #endregion

        public override bool UpdateSuggested()
        {
            // Asks the database whether any file still lacks index entries, the same condition
            // that makes UpdateFiles do work.
            return DataBase.HasMissingFilesInIndices();
        }

        ~TcIoTDataBaseFile()
        {
          Dispose(false);
        }

    }
}
