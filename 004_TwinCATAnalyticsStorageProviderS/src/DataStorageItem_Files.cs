using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.IoT.Communication.DataBase;
using TwinCAT.IoT.Communication.File;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    /// <summary>
    /// Base of a record kept as data files in its folder with their catalogue Analytics.db (the
    /// analytics-file store 013 and the CSV store 017): the folder is its connection, and cleanup
    /// deletes whole data files through the catalogue.
    /// </summary>
    public abstract class DataStorageItem_Files : DataStorageItem
    {
        protected long streamData_CurrTimestamp;
        protected readonly object writeLock = new object();
        /// <summary>The writer on the record's folder the data files are created through.</summary>
        protected TcIoTFileWriter fileWriter;

        protected DataStorageItem_Files(StorageUpdates storageUpdate, long maxWriteLength, long minWritePeriodMs)
            : base(storageUpdate, maxWriteLength, minWritePeriodMs)
        {
        }

        /// <summary>The record's folder.</summary>
        protected abstract string DataPath { get; }

        /// <summary>The extension of the data files, with its dot.</summary>
        protected abstract string DataFileExtension { get; }

        /// <summary>The record's folder as a file set; reading its Records adds the files the catalogue lacks and drops the ones that are gone.</summary>
        protected abstract TcIoTDataBaseFile OpenFolder();

        /// <summary>The catalogue of the record's data files.</summary>
        protected abstract ITcIoTDataBase OpenCatalogue();

        public override long CurrentBufferLength
            => binStreamSampleQueue.TryPeek(out var first) ? binStreamSampleQueue.Count * (long)first.SampleDataSize : 0;

        public override long StreamData_CurrTimestamp => streamData_CurrTimestamp;

        public override bool CheckConnection() => Directory.Exists(DataPath);

        /// <summary>
        /// An existing record starts with the time span of the data files it already holds.
        /// </summary>
        protected RecordInfo WithDataFilesSpan(RecordInfo info)
        {
            List<FileTableEntry> files = ReadDataFiles();
            if (files.Count > 0)
                info.UpdateTimestamps(files.Min(f => f.StartTime), files.Max(f => f.EndTime));
            return info;
        }

        #region Writing

        /// <summary>Closes the data file being written, if any, and enters it into the catalogue.</summary>
        protected abstract void CloseDataFile();

        public override void _CloseWritingBlob(string blobMsg)
        {
            lock (writeLock)
                CloseDataFile();
        }

        public override void _Close()
        {
            _CloseWritingBlob("Recording closed.");
            fileWriter?.Dispose();
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// Deletes the data files that end before olderThan (FILETIME ticks).
        /// </summary>
        public override bool DeleteDataTimeBased(long olderThan, out DateTime newStartDateTime)
            => DeleteDataFiles(files => files.Where(f => f.EndTime < olderThan).ToList(), out newStartDateTime);

        /// <summary>
        /// Deletes the oldest data files until the record holds no more than size MB; the newest
        /// file, which may still be written, always stays.
        /// </summary>
        public override bool DeleteDataDataBased(long size, out DateTime newStartDateTime)
            => DeleteDataFiles(files =>
            {
                long total = files.Sum(DataFileLength);
                var oldest = new List<FileTableEntry>();
                foreach (FileTableEntry file in files.Take(files.Count - 1))
                {
                    if (total <= size * 1024L * 1024L)
                        break;
                    oldest.Add(file);
                    total -= DataFileLength(file);
                }
                return oldest;
            }, out newStartDateTime);

        /// <summary>
        /// newStartDateTime is the start of the oldest file left, or MinValue when none is left.
        /// </summary>
        private bool DeleteDataFiles(Func<List<FileTableEntry>, List<FileTableEntry>> select, out DateTime newStartDateTime)
        {
            List<FileTableEntry> files = ReadDataFiles();
            List<FileTableEntry> deleted = select(files);
            using (ITcIoTDataBase catalogue = OpenCatalogue())
            {
                foreach (FileTableEntry file in deleted)
                {
                    File.Delete(DataFilePath(file));
                    catalogue.DeleteFile(file.FileName);
                }
            }
            List<FileTableEntry> rest = files.Except(deleted).ToList();
            newStartDateTime = DateTime.MinValue;
            if (rest.Count > 0)
            {
                long start = rest.Min(f => f.StartTime);
                UpDateReordInfo_Timestamps(start, rest.Max(f => f.EndTime), updateStart_force: true);
                newStartDateTime = DateTime.FromFileTime(start);
            }
            return deleted.Count > 0;
        }

        /// <summary>
        /// The data files in start order, after the catalogue was brought up to the folder.
        /// </summary>
        private List<FileTableEntry> ReadDataFiles()
        {
            if (!Directory.Exists(DataPath))
                return new List<FileTableEntry>();
            using (TcIoTDataBaseFile folder = OpenFolder())
                _ = folder.Records;
            using (ITcIoTDataBase catalogue = OpenCatalogue())
                return catalogue.ReadFiles().ToList();
        }

        private string DataFilePath(FileTableEntry file) => Path.Combine(DataPath, file.FileName + DataFileExtension);

        private long DataFileLength(FileTableEntry file)
            => File.Exists(DataFilePath(file)) ? new FileInfo(DataFilePath(file)).Length : 0;

        #endregion
    }
}
