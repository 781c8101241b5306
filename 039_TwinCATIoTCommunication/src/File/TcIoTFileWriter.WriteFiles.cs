/*
 * Writes the description, symbol and compressed sample files of a recording into Folder, and hands
 * out writer objects for streamed raw, compressed, CSV and JSON data files. The wrapper overloads
 * take raw bytes or a file name out of a typed object and pass them to the byte-level overload,
 * which creates or overwrites the file under Folder. When no file name is given, one is built from
 * an optional record name and a start time. Several methods change the header object they receive
 * before using it, so afterwards the caller's header carries the chosen compression.
 */
using System;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.IoT.Communication.Helper;
using System.IO;
using System.Text;
using System.Text.Encodings;
using TwinCAT.IoT.Communication.PayLoad;

namespace TwinCAT.IoT.Communication.File
{
    public partial class TcIoTFileWriter : IDisposable
    {
        public void WriteDescription(TcIoTStream_Desc desciption, string filename = "Analytics.tad")
        { 
            this.WriteDescription(desciption.RawData, filename);
        }
        /// <summary>
        /// Creates or overwrites the file in Folder and writes the whole array, so with the default
        /// name each call replaces the same Analytics.tad.
        /// </summary>
        public void WriteDescription(byte[] desciption, string filename = "Analytics.tad")
        {
            using (var stream = System.IO.File.Create(Path.Combine(Folder, filename)))
            {
                stream.Write(desciption, 0, desciption.Length);
            }
        }

        public void WriteSymbolFile(TcIoTFile_Symbols symInfoFile)
        {
            this.WriteSymbolFile(symInfoFile.SymbolInfo, symInfoFile.FileName);
        }
        public void WriteSymbolFile(TcIoTSymbolStream symbolInfo, string filename = "Analytics.tas")
        {
            this.WriteSymbolFile((TwinCAT.IoT.Definition.ITcIoTSymbolStream)symbolInfo, filename);
        }
        /// <summary>
        /// Of the symbol overloads, only this one records the stream in SymbolInfo, and only after
        /// the write returns. The byte[] overload leaves SymbolInfo unchanged, while
        /// CreateJsonDataFileWriter later reads it.
        /// </summary>
        public void WriteSymbolFile(TwinCAT.IoT.Definition.ITcIoTSymbolStream symbolInfo, string filename = "Analytics.tas")
        {
            this.WriteSymbolFile(symbolInfo.GetRawBuffer(), filename);
            this.SymbolInfo = symbolInfo;
        }
        public void WriteSymbolFile(byte[] symbolInfo, string filename = "Analytics.tas")
        {
            using (var stream = System.IO.File.Create(Path.Combine(Folder, filename)))
            {
                stream.Write(symbolInfo, 0, symbolInfo.Length);
            }
        }


        public int WriteCompressedDataFile(TcIoTFile_Data dataFile, TcIoTBinaryStreamHeader newHeader,
            TcIoTBinaryStreamHeader.AnalyticsCompressionMethod dataCompression =
            TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_RL, int compressionCompareWidth = 8,
            int uncompressedShift = -1)
        {
            return this.WriteCompressedDataFile(dataFile.Data, newHeader, dataFile.FileName, dataFile.RecordName, 
                dataCompression, compressionCompareWidth, uncompressedShift);
        }
        /// <summary>
        /// Writes a complete compressed data file in one call, header first and then the writer's
        /// compressed samples, and returns the writer's AvgEntryCountPerSample.
        /// </summary>
        public int WriteCompressedDataFile(TcIoTBinaryStream data, TcIoTBinaryStreamHeader newHeader,
            string fileName = "", string recordName = null,
            TcIoTBinaryStreamHeader.AnalyticsCompressionMethod dataCompression =
            TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_RL, int compressionCompareWidth = 8,
            int uncompressedShift = -1)
        {
            // Uncompressed output is rejected with an ArgumentException here. CreateDataFileWriter
            // produces uncompressed files as a stream instead.
            if (dataCompression == TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_None)
            {
                throw new ArgumentException();
            }

            // Unlike the writer factories, this generated name gets no timestamp, so
            // CreateDataFileName falls back to the current UTC time rather than the data's start
            // time.
            if (string.IsNullOrEmpty(fileName))
            { 
                fileName = CreateDataFileName(recordName);
            }

            using (var stream = System.IO.File.Create(Path.Combine(Folder, fileName)))
            using (var writer = CreateCompressionWriter(data, dataCompression, compressionCompareWidth, uncompressedShift))
            {
                // The header is rewritten from the data before it is serialised: compression
                // method, sample count cast to uint, and start and end times given as FILETIME
                // values.
                newHeader.CompressionMethod = dataCompression;
                newHeader.Samples = (uint)data.SampleCount;
                newHeader.AssignTimesFromFiletime(data.StartTimestamp, data.EndTimestamp);
                var newHeaderBuffer = newHeader.GetRawBytes();
                stream.Write(newHeaderBuffer, 0, newHeaderBuffer.Length);
                // The writer receives the same stream, positioned after the header bytes, so its
                // output follows the header in the file.
                writer.Flush(stream, newHeader);
                return writer.AvgEntryCountPerSample;
            }
        }
        /// <summary>
        /// Only a positive uncompressShift selects the indexed writer; the default -1 and also 0
        /// select the plain compressed writer. minEntryLength receives the caller's
        /// compressionCompareWidth.
        /// </summary>
        private TcIoTBinaryCompressedStreamWriter CreateCompressionWriter(TcIoTBinaryStream data,
            TcIoTBinaryStreamHeader.AnalyticsCompressionMethod method, int minEntryLength, int uncompressShift)
        {
            if (uncompressShift > 0)
            {
                return new TcIoTBinaryIndexedCompressedWriter(method, minEntryLength, uncompressShift, data);
            }
            return new TcIoTBinaryCompressedStreamWriter(method, minEntryLength, data);
        }

        public TcIoTFileDataWriter CreateDataFileWriter(TcIoTBinaryStreamHeader header, string recordName = null)
        {
            return this.CreateDataFileWriter(null, header, recordName);
        }
        public TcIoTFileDataWriter CreateDataFileWriter(string fileName, TcIoTBinaryStreamHeader header, string recordName = null)
        {
            // A missing name is built from the header's start time, which is first converted when
            // the header reports DC time.
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = CreateDataFileName(recordName, header.StreamStartTime, header.IsDcTime());
            }

            // The caller's header is marked uncompressed, replacing any method it already held.
            header.CompressionMethod = TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_None;

            return new TcIoTFileDataWriter(Path.Combine(Folder, fileName), header);
        }
        public TcIoTFileDataWriter CreateDataFileCompressWriter(TcIoTBinaryStreamHeader header, string recordName = null, 
            TcIoTBinaryStreamHeader.AnalyticsCompressionMethod dataCompression =
            TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_RL, int compressionCompareWidth = 8,
            int UncompressedShift = -1)
        {
            return this.CreateDataFileCompressWriter(null, header, recordName, dataCompression, compressionCompareWidth, UncompressedShift);
        }
        public TcIoTFileDataWriter CreateDataFileCompressWriter(string fileName, TcIoTBinaryStreamHeader header, string recordName = null, 
            TcIoTBinaryStreamHeader.AnalyticsCompressionMethod dataCompression =
            TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_RL, int compressionCompareWidth = 8,
            int UncompressedShift = -1)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = CreateDataFileName(recordName, header.StreamStartTime, header.IsDcTime());
            }

            // The requested method is stored in the caller's header before the writer is built
            // with the compare width and shift.
            header.CompressionMethod = dataCompression;

            return new TcIoTFileDataWriter(Path.Combine(Folder, fileName), header,
                compressionCompareWidth, UncompressedShift);
        }


        public TcIoTFileCsvDataWriter CreateCsvDataFileWriter(TcIoTCsvStreamHeader header, string recordName = null, long fileStartTime = -1)
        {
            return this.CreateCsvDataFileWriter(null, header, recordName, fileStartTime);
        }
        public TcIoTFileCsvDataWriter CreateCsvDataFileWriter(string fileName, TcIoTCsvStreamHeader header, string recordName = null, long fileStartTime = -1)
        {
            // With the default fileStartTime of -1, the generated name uses the current UTC time,
            // with the csv extension.
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = CreateDataFileName(recordName, fileStartTime, false, "csv");
            }

            return new TcIoTFileCsvDataWriter(Path.Combine(Folder, fileName), header);
        }

        public TcIoTFileJsonDataWriter CreateJsonDataFileWriter(Encoding fileEncoding = null, long fileStartTime = -1)
        {
            return CreateJsonDataFileWriter(null, null, fileEncoding, fileStartTime);
        }
        public TcIoTFileJsonDataWriter CreateJsonDataFileWriter(string fileName, Encoding fileEncoding = null, long fileStartTime = -1)
        {
            return CreateJsonDataFileWriter(fileName, null, fileEncoding, fileStartTime);
        }
        public TcIoTFileJsonDataWriter CreateJsonDataFileWriter(string fileName, string recordName, 
            Encoding fileEncoding, long fileStartTime = -1)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = CreateDataFileName(recordName, fileStartTime, false, "json");
            }

            // A null encoding falls back to UTF-8. SymbolInfo is cast directly to the concrete
            // TcIoTSymbolStream, so another ITcIoTSymbolStream implementation throws
            // InvalidCastException here, and a null SymbolInfo is passed on as null.
            return new TcIoTFileJsonDataWriter(Path.Combine(Folder, fileName), fileEncoding ?? Encoding.UTF8, (TcIoTSymbolStream)SymbolInfo);
        }


        /// <summary>
        /// Only a positive timestamp is used; zero or negative values, such as the -1 defaults,
        /// give a name from DateTime.UtcNow. A DC timestamp is converted before
        /// DateTime.FromFileTimeUtc reads it as FILETIME.
        /// </summary>
        private static string CreateDataFileName(string recordName = null, long startTimestamp = 0, bool isDcTime = false, string fileExtension = "tay")
        {
            if (startTimestamp > 0)
            {
                if (isDcTime)
                {
                    startTimestamp = TimeHelper.DcTimeToFileTime(startTimestamp);
                }
                return CreateDataFileName(System.DateTime.FromFileTimeUtc(startTimestamp), fileExtension, recordName);
            }
            return CreateDataFileName(System.DateTime.UtcNow, fileExtension, recordName);
        }
        /// <summary>
        /// Names follow Analytics-yyyy-MM-ddTHH-mm-ss-fff, then an optional #record, then the
        /// extension, at millisecond precision and with hyphens instead of the colons Windows
        /// forbids. For record Line1 and extension tay the name ends in #Line1.tay, which
        /// RecordNameFromFileName reads back. Two calls in the same millisecond with the same
        /// record give the same name.
        /// </summary>
        private static string CreateDataFileName(System.DateTime utcDateTime, string fileExtension, string recordName = null)
        {
            if (string.IsNullOrEmpty(recordName))
            {
                return $"Analytics-{utcDateTime:yyyy-MM-ddTHH-mm-ss-fff}.{fileExtension}";
            }
            return $"Analytics-{utcDateTime:yyyy-MM-ddTHH-mm-ss-fff}#{recordName}.{fileExtension}";
        }
    }
}
