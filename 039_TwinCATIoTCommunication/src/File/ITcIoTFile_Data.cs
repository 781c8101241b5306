using System;
using System.IO;
using System.Threading.Tasks;

namespace TwinCAT.IoT.Communication.File
{
    /// <summary>
    /// Wrapper interface for TcIoTCsvFile and TcIoTTayFile
    /// </summary>
    public interface ITcIoTFile_Data : IDisposable
    {
        /// <summary>
        /// Raised when the wrapper is disposed, so owners can drop their references to it.
        /// </summary>
        event EventHandler Disposed;

        /// <NoDocumentation />
        bool DataAvailable { get; }

        /// <NoDocumentation />
        bool DataOnlyOnDisk { get; }

        /// <NoDocumentation />
        string Path { get; }

        /// <NoDocumentation />
        string FileName { get; }

        /// <NoDocumentation />
        string RecordName { get; }

        /// <NoDocumentation />
        FileStream File { get; }

        /// <NoDocumentation />
        /// <returns>TcIoTCsvFile or TcIoTTayFile object, depending on file extension</returns>
        object Data { get; }

        /// <summary>
        /// Start, end and cycle times become available after ReadTimes or a header read.
        /// </summary>
        long StartTimestamp { get; }
        long EndTimestamp { get; }
        long CycleTime { get; }

        void ReadData();
        void ReadData(int sampleCount);
        void ReadData(bool onlyHeader);
        /// <summary>
        /// Reads only the second and the last sample, enough to get times without loading the full
        /// file.
        /// </summary>
        void Read2AndLast();
        void ReadData_Last();
        void ReadHeader();
        Task ReadHeaderAsync();
        /// <summary>
        /// Frees loaded sample data; required after queries made with QueryFlags.ReuseMemory.
        /// </summary>
        void ReleaseData();

        /// <summary>
        /// Reads out incoming timestamps and sampletimes. The times needed for searching for timestamps are available after reading. 
        /// </summary>
        /// <param name="start">The timestamp of the first sample</param>
        /// <param name="stop">The timestamp of the last sample</param>
        /// <param name="cycle">cycletime of the writer</param>
        void ReadTimes(out long start, out long stop, out long cycle);

        /// <summary>
        /// Numeric handle that identifies this file.
        /// </summary>
        uint Handle { get; }
    }

}
