using System;
using System.Collections.Generic;

namespace TwinCAT.IoT.Communication.DataBase
{
    /// <summary>
    /// A record of a recording: a time span (file times) without gaps, made of one or more data
    /// files of one record name.
    /// </summary>
    public class Record : IDisposable
    {
        public Record(uint number, long startTimestamp, long endTimestamp, string recordName, List<string> fileList = null)
        {
            Number = number;
            StartTimestamp = startTimestamp;
            EndTimestamp = endTimestamp;
            RecordName = recordName;
            FileList = fileList;
        }

        /// <summary>
        /// Counts the records of a recording from 1 on
        /// </summary>
        public uint Number { get; }

        public long StartTimestamp { get; internal set; }

        public long EndTimestamp { get; internal set; }

        public string RecordName { get; }

        /// <summary>
        /// Names of the data files of the record (without extension); null unless asked for.
        /// </summary>
        public List<string> FileList { get; private set; }

        public void Dispose()
        {
            FileList?.Clear();
            FileList = null;
        }
    }
}
