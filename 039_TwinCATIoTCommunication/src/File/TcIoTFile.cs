/*
 * Concrete TcIoTFileBase for tay data with no sample logic of its own. It adds a lazy view of the
 * sorted data file names, a check that gathers the naming formats found into combinable flags kept
 * across calls, and a helper that builds a data file path with the .tay extension.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.IoT.Communication.DataBase;
using TwinCAT.IoT.Communication.Diagnositics;

namespace TwinCAT.IoT.Communication.File
{
    public class TcIoTFile : TcIoTFileBase
    {
        /// <summary>
        /// Values are bit flags, so one result can report several name formats; Unknown is the
        /// empty set.
        /// </summary>
        [Flags]
        public enum TayFileNameType
        {
            Unknown = 0,
            UtcTimestamp = 1,
            FileTimeTimestamp = 2,
            WithRecordName = 4
        }

        #region constructors

        public TcIoTFile(string path, bool readData = true, bool createRecordInfo = true, bool onlyOnDisk = false,
                bool withRecordFileList = false, long recordGenerationMargin_ns = -1L, TcIoTFile_DataFileType dataFileType = TcIoTFile_DataFileType.Tay) : base(path, readData, createRecordInfo, onlyOnDisk, withRecordFileList, recordGenerationMargin_ns, dataFileType)
        {
        }
        public TcIoTFile(string path, TcIoTFileSettings settings) : base(path, settings)
        {
        }
        #endregion constructors

        #region File management

        /// <summary>
        /// Flags gathered by CheckTayFileNames; they are only ever added, never cleared.
        /// </summary>
        private TayFileNameType _tayType;
        public IEnumerable<string> TayFileNames
        {
            get
            {
                // Re-enumerates SortedAlyDataFiles each time it is read.
                foreach(var item in SortedAlyDataFiles)
                {
                    yield return item;
                }
            }
        }

        public TayFileNameType CheckTayFileNames()
        {
            // Only the three named flags are copied, and the result is merged with earlier calls,
            // e.g. UtcTimestamp then FileTimeTimestamp returns both.
            var result = CheckDataFileNames();
            if (result.HasFlag(TayFileNameType.UtcTimestamp))
            {
                _tayType |= TayFileNameType.UtcTimestamp;
            }
            if (result.HasFlag(TayFileNameType.FileTimeTimestamp))
            {
                _tayType |= TayFileNameType.FileTimeTimestamp;
            }
            if (result.HasFlag(TayFileNameType.WithRecordName))
            {
                _tayType |= TayFileNameType.WithRecordName;
            }
            return _tayType;
        }

        /// <summary>
        /// Always uses the .tay extension, whatever data file type was configured.
        /// </summary>
        public string TayNameToFilePath(string fileName) => FileNameToFilePath(fileName, ".tay");

        #endregion

    }
}
